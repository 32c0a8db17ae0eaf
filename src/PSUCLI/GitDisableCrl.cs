using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Threading;
using System.Threading.Tasks;

namespace PSUCLI;

/// <summary>
/// Machine-level variables reach only processes started afterwards. The current process environment
/// is left unchanged, and on non-Windows systems this target is ignored.
/// </summary>
public class GitDisableCrl : ICommandOptionsHandler<EmptyOptions>
{
    public GitDisableCrl()
    {
    }

    public async Task<int> HandleAsync(EmptyOptions options, CancellationToken cancellationToken)
    {
        // This only satisfies the async signature. The method does no asynchronous work.
        await Task.CompletedTask;

        // Sets git's http.schannelCheckRevoke to false for every git process on the machine, which
        // turns off the revocation check alone; the certificate itself is still verified.
        Environment.SetEnvironmentVariable("GIT_CONFIG_COUNT", "1", EnvironmentVariableTarget.Machine);
        Environment.SetEnvironmentVariable("GIT_CONFIG_KEY_0", "http.schannelCheckRevoke", EnvironmentVariableTarget.Machine);
        Environment.SetEnvironmentVariable("GIT_CONFIG_VALUE_0", "false", EnvironmentVariableTarget.Machine);
        return 0;
    }
}
