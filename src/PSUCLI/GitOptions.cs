/*
 * Holds the url, path, username, password and branch values that the git subcommands bind for
 * their handlers.
 */
using System.CommandLine;

namespace PSUCLI;

public class GitOptions : ICommandOptions
{
    public string Url { get; set; }

    public string Path { get; set; }

    public string UserName { get; set; }

    public string Password { get; set; }

    public string Branch { get; set; }
}
