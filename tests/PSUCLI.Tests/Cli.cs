using System.Diagnostics;

namespace PSUCLI.Tests;

/// <summary>
/// Runs the built CLI as its users do, as a child process with real arguments.
/// </summary>
public static class Cli
{
    public static (int ExitCode, string Output) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PSUCLI.dll"));
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    public static string NewFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "psucli-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// A connection string for a new database on the local PostgreSQL server; PSU_TEST_POSTGRES
    /// names the server and login (.ci/run sets up the default).
    /// </summary>
    public static string NewPostgresDatabase() =>
        (Environment.GetEnvironmentVariable("PSU_TEST_POSTGRES") ?? "Host=localhost;Username=psucli;Password=psucli")
        + ";Database=psucli_" + Guid.NewGuid().ToString("N");
}
