/*
 * Implements IServer with members that do nothing: StartAsync and StopAsync return completed tasks
 * without using the application, Dispose releases nothing, and Features is an empty
 * FeatureCollection made once per instance.
 */
using System;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using System.Threading;
using System.Threading.Tasks;

namespace PSUCLI.Mocks
{
    public class MockServer : IServer
    {
        public void Dispose()
        {
        }

        public async Task StartAsync<TContext>(IHttpApplication<TContext> application, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }

        public IFeatureCollection Features { get; } = new FeatureCollection();
    }
}
