/*
 * IHttpContextAccessor with a plain settable property, null until assigned.
 */
using Microsoft.AspNetCore.Http;

namespace PSUCLI.Mocks;

public class MockHttpContextAccessor : IHttpContextAccessor
{
    public HttpContext HttpContext { get; set; }
}
