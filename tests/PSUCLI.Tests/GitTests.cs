/*
 * Drives the CLI's git commands against a local bare repository made with LibGit2Sharp, so no
 * network is needed. A seed repository pushes commits straight into the bare one. The CLI's clone,
 * pull and push must then carry those changes into and out of a separate working folder, and each
 * step checks file contents as well as the exit code.
 */
using LibGit2Sharp;
using Xunit;

namespace PSUCLI.Tests;

public class GitTests
{
    [Fact]
    public void CloneThenPullThenPushAgainstABareRepository()
    {
        var folder = Cli.NewFolder();
        var remote = Repository.Init(Path.Combine(folder, "remote.git"), isBare: true);
        using var seed = new Repository(Repository.Init(Path.Combine(folder, "seed")));
        seed.Network.Remotes.Add("origin", remote);
        CommitAndPush(seed, "a.txt", "one");
        var work = Path.Combine(folder, "work");

        Assert.Equal(0, Cli.Run("git", "clone", "-u", remote, "-p", work).ExitCode);
        Assert.Equal("one", File.ReadAllText(Path.Combine(work, "a.txt")));

        CommitAndPush(seed, "b.txt", "two");
        Assert.Equal(0, Cli.Run("git", "pull", "-u", remote, "-p", work).ExitCode);
        Assert.Equal("two", File.ReadAllText(Path.Combine(work, "b.txt")));

        File.WriteAllText(Path.Combine(work, "a.txt"), "changed");
        Assert.Equal(0, Cli.Run("git", "push", "-u", remote, "-p", work).ExitCode);
        using var bare = new Repository(remote);
        // The push must commit the edited a.txt itself, because the test never stages it; the new
        // content has to reach the tip of main in the bare repository.
        Assert.Equal("changed", ((Blob)bare.Branches["main"].Tip["a.txt"].Target).GetContentText());

        var missing = Cli.Run("git", "clone", "-u", Path.Combine(folder, "missing.git"), "-p", Path.Combine(folder, "other"));
        Assert.NotEqual(0, missing.ExitCode);
        Assert.Contains("LibGit2SharpException", missing.Output);
    }

    static void CommitAndPush(Repository repository, string file, string content)
    {
        File.WriteAllText(Path.Combine(repository.Info.WorkingDirectory, file), content);
        Commands.Stage(repository, file);
        var signature = new Signature("test", "test@localhost", DateTimeOffset.Now);
        repository.Commit(file, signature, signature);
        // Pushing HEAD to refs/heads/main names the remote branch main whatever the seed's local
        // branch is called, which the lookup of main in the test relies on.
        repository.Network.Push(repository.Network.Remotes["origin"], "HEAD:refs/heads/main");
    }
}
