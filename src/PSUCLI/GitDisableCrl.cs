using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Threading;
using System.Threading.Tasks;

namespace PSUCLI;

public class GitDisableCrl : ICommandOptionsHandler<EmptyOptions>
{
    public GitDisableCrl()
    {
    }

    public async Task<int> HandleAsync(EmptyOptions options, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        Environment.SetEnvironmentVariable("GIT_SSL_NO_VERIFY", "true", EnvironmentVariableTarget.Machine);
        return 0;
    }
}
