/*
 * Checks db convert, which leaves a SQLite database at the path of a LiteDB 5 file and copies the
 * original bytes to data.bak beside it. The test writes the LiteDB file with LiteDB's own API,
 * runs the CLI through Cli.Run, then opens the result with the SQLite PsuDbContext and checks row
 * counts, kept ids and that every reference still reaches the right identity, computer, token, job
 * or terminal.
 */
using LiteDB;
using Microsoft.EntityFrameworkCore;
using PowerShellUniversal;
using Xunit;

namespace PSUCLI.Tests;

public class ConvertTests
{
    [Fact]
    public void LiteDBFileBecomesSqliteWithItsRowsAndLinks()
    {
        var folder = Cli.NewFolder();
        var path = Path.Combine(folder, "data.db");
        MakeLiteDBFile(path);
        var original = File.ReadAllBytes(path);

        var result = Cli.Run("db", "convert", "-p", path);
        Assert.Equal(0, result.ExitCode);
        // Thirteen is the parent, the child and the eleven extra jobs made in MakeLiteDBFile.
        Assert.Contains("Moving 13 jobs.", result.Output);
        Assert.Contains("Moving 3 job output for job 1.", result.Output);
        Assert.Contains("Batch complete. Processed 13 jobs.", result.Output);
        // The backup sits in the same folder, named data.bak, with exactly the bytes the LiteDB
        // file had.
        Assert.Equal(original, File.ReadAllBytes(Path.Combine(folder, "data.bak")));

        using var db = new PowerShellUniversal.SQLite.PsuDbContext("Data Source=" + path);
        // LiteDB gave alice Id 1 and bob Id 2 on insert, so this shows ids are carried over; the
        // parent job likewise is 1 and the child 2.
        Assert.Equal(new long[] { 1, 2 }, db.Identity.OrderBy(m => m.Id).Select(m => m.Id));
        // The token's two references both point at Identity, so this checks each foreign key lands
        // on its own row: bob as Identity, alice as CreatedBy.
        var token = db.AppToken.Include(m => m.Identity).Include(m => m.CreatedBy).Single();
        Assert.Equal(("bob", "alice"), (token.Identity.Name, token.CreatedBy.Name));
        Assert.Equal(13, db.Job.Count());
        var parent = db.Job.Include(m => m.Identity).Include(m => m.Computer).Single(m => m.Id == 1);
        Assert.Equal(("alice", "host1"), (parent.Identity.Name, parent.Computer.Name));
        var child = db.Job.Include(m => m.Identity).Include(m => m.Computer).Include(m => m.ParentJob).Single(m => m.Id == 2);
        Assert.Equal((1L, "bob", "host1"), (child.ParentJob.Id, child.Identity.Name, child.Computer.Name));
        // Expected counts per job: the parent (1) has two outputs, the child (2) one, and each has
        // one feedback, pipeline output and parameter.
        foreach (var (job, outputs) in new[] { (1L, 2), (2L, 1) })
        {
            Assert.Equal(outputs, db.JobOutput.Count(m => m.Job.Id == job));
            Assert.Equal(1, db.JobFeedback.Count(m => m.Job.Id == job));
            Assert.Equal(1, db.JobPipelineOutput.Count(m => m.Job.Id == job));
            Assert.Equal(1, db.JobParameter.Count(m => m.Job.Id == job));
        }
        // The value is read through the history's link to its instance, so a lost link would give
        // null rather than "pwsh".
        Assert.Equal("pwsh", db.TerminalHistory.Select(m => m.TerminalInstance.Terminal).Single());
        Assert.Equal("alice", db.Notification.Select(m => m.Identity.Name).Single());
        Assert.Equal((1, 1), (db.SecretVariables.Count(), db.GitSettings.Count()));

        // The path now holds the SQLite database and data.bak already exists; only a non-zero exit
        // is required, not which of these stops it.
        Assert.NotEqual(0, Cli.Run("db", "convert", "-p", path).ExitCode);
    }

    [Fact]
    public void EmptyPathIsRefused()
    {
        // ArgumentList passes the empty string as a real argument, so -p is present but empty.
        var result = Cli.Run("db", "convert", "-p", "");
        Assert.NotEqual(0, result.ExitCode);
        Assert.Contains("Path is required.", result.Output);
    }

    /// <summary>
    /// Two identities, an app token, a computer, a parent job with a child, eleven more jobs, the
    /// parent's and the child's output, feedback, pipeline output and parameters, a terminal with
    /// history, a notification, a secret and git settings.
    /// </summary>
    static void MakeLiteDBFile(string path)
    {
        // Collection names match the property names LiteDBv5Database reads and the [BsonRef]
        // names; a collection under another name would not be found by the converter.
        using var db = new LiteDatabase(path);
        var alice = new Identity { Name = "alice", PasswordLastSet = DateTime.UtcNow };
        var bob = new Identity { Name = "bob" };
        // Referenced objects go in before anything that refers to them, because a [BsonRef] stores
        // only the Id that LiteDB sets on insert.
        db.GetCollection<Identity>("Identities").Insert(new[] { alice, bob });
        var token = new AppToken { Identity = bob, CreatedBy = alice };
        db.GetCollection<AppToken>("AppTokens").Insert(token);
        var computer = new Computer { Name = "host1" };
        db.GetCollection<Computer>("Computers").Insert(computer);
        var jobs = db.GetCollection<Job>("Jobs");
        var parent = new Job { Identity = alice, Computer = computer, AppToken = token };
        jobs.Insert(parent);
        var child = new Job { Identity = bob, Computer = computer, AppToken = token, ParentJob = parent };
        jobs.Insert(child);
        // These eleven jobs have an identity but no computer, token or parent, so null references
        // also pass through the conversion.
        jobs.Insert(Enumerable.Range(0, 11).Select(_ => new Job { Identity = alice }));
        db.GetCollection<JobOutput>("JobOutput").Insert(new[] { new JobOutput { Job = parent }, new JobOutput { Job = parent }, new JobOutput { Job = child } });
        db.GetCollection<JobFeedback>("JobFeedback").Insert(new[] { new JobFeedback { Job = parent }, new JobFeedback { Job = child } });
        db.GetCollection<JobPipelineOutput>("JobPipelineOutput").Insert(new[] { new JobPipelineOutput { Job = parent }, new JobPipelineOutput { Job = child } });
        db.GetCollection<JobParameter>("JobParameters").Insert(new[] { new JobParameter { Job = parent }, new JobParameter { Job = child } });
        var instance = new TerminalInstance { Identity = bob, Terminal = "pwsh" };
        db.GetCollection<TerminalInstance>("TerminalInstances").Insert(instance);
        db.GetCollection<TerminalHistory>("TerminalHistories").Insert(new TerminalHistory { TerminalInstance = instance });
        db.GetCollection<Notification>("Notifications").Insert(new Notification { Identity = alice });
        db.GetCollection<SecretVariable>("Secrets").Insert(new SecretVariable { Name = "secret", Value = "v" });
        db.GetCollection<GitSettings>("GitSettings").Insert(new GitSettings { Remote = "r", Branch = "main" });
    }
}
