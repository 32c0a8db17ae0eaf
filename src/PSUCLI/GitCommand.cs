/*
 * Builds the git command with clone, pull, push and disable-crl subcommands. The first three share
 * the same five option objects and bind them to GitOptions, each with its own handler type.
 * disable-crl takes no options and binds EmptyOptions.
 */
using System.CommandLine;

namespace PSUCLI;

public class GitCommand : Command
{
    public GitCommand() : base("git", "A command for interacting with Git repositories using PowerShell Universal tools.")
    {
        // Each option has a long name and a short alias; -un and -pw are multi-letter aliases.
        var urlOption = new Option<string>(new string[] { "--url", "-u" }, description: "The URL of the Git repository to clone.");
        var pathOption = new Option<string>(new string[] { "--path", "-p" }, description: "The path to clone the repository to.");
        var userOption = new Option<string>(new string[] { "--username", "-un" }, description: "The username to use when cloning the repository.");
        var passwordOption = new Option<string>(new string[] { "--password", "-pw" }, description: "The password or app token to use when cloning the repository.");
        // When --branch is not given, the branch value is main.
        var branchOption = new Option<string>(new string[] { "--branch", "-b" }, description: "The branch to clone.", getDefaultValue: () => "main");
        var clone = new Command<GitOptions, GitCloneHandler>("clone", "Clone a Git repository.")
        {
            urlOption,
            pathOption,
            userOption,
            passwordOption,
            branchOption
        };
        AddCommand(clone);

        var pull = new Command<GitOptions, GitPullHandler>("pull", "Pull from a Git repository.")
        {
            urlOption,
            pathOption,
            userOption,
            passwordOption,
            branchOption
        };
        AddCommand(pull);

        var push = new Command<GitOptions, GitPushHandler>("push", "Push from a Git repository.")
        {
            urlOption,
            pathOption,
            userOption,
            passwordOption,
            branchOption
        };
        AddCommand(push);

        var disableCrl = new Command<EmptyOptions, GitDisableCrl>("disable-crl", "Disables the SSL CRL check for git.");
        AddCommand(disableCrl);
    }
}
