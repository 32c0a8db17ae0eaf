/*
 * Runs the CLI's database migration from a populated SQLite source into new SQLite and PostgreSQL
 * targets, then checks the copy through each target's own PsuDbContext. NewSource builds the
 * source with fixed ids. AssertCopied finds rows by names and links rather than by ids, so it
 * passes only when foreign keys were remapped to the ids the target gave. A third test checks that
 * an unsupported source type is refused.
 */
using Microsoft.EntityFrameworkCore;
using PowerShellUniversal;
using PowerShellUniversal.Extensibility;
using Xunit;

namespace PSUCLI.Tests;

public class MigrateTests
{
    [Fact]
    public void SqliteTargetGetsEveryRowRelinked()
    {
        var source = NewSource();
        var target = "Data Source=" + Path.Combine(Cli.NewFolder(), "target.db");

        // No target type is given here, so the run relies on the default producing the SQLite
        // database that AssertCopied opens.
        var result = Cli.Run("db", "migrate", "-scn", source, "-tcn", target, "-cd");
        Assert.Equal(0, result.ExitCode);
        // Job 21 is the parent job's source id, and the two processed jobs are the parent and its
        // child.
        Assert.Contains("Moving 3 job output for job 21.", result.Output);
        Assert.Contains("Batch complete. Processed 2 jobs.", result.Output);

        AssertCopied(new PowerShellUniversal.SQLite.PsuDbContext(target));
    }

    [Fact]
    public void PostgresTargetGetsEveryRowRelinked()
    {
        var target = Cli.NewPostgresDatabase();

        Assert.Equal(0, Cli.Run("db", "migrate", "-scn", NewSource(), "-tdt", "PostgreSQL", "-tcn", target, "-cd").ExitCode);

        AssertCopied(new PowerShellUniversal.PostgreSQL.PsuDbContext(target));
    }

    [Fact]
    public void UnknownSourceTypeIsRefused()
    {
        var result = Cli.Run("db", "migrate", "-scn", "x", "-sdt", "oracle", "-tcn", "y");
        Assert.NotEqual(0, result.ExitCode);
        Assert.Contains("Source database type not supported.", result.Output);
    }

    /// <summary>
    /// A SQLite database made by "db schema" with rows in every set; the source ids differ from
    /// the ones that a new target gives, so a link that kept a source id would show, and the jobs'
    /// token has the source id that the target gives the other token. Two instances of one
    /// terminal each have a history row.
    /// </summary>
    static string NewSource()
    {
        var connectionString = "Data Source=" + Path.Combine(Cli.NewFolder(), "source.db");
        // The schema command must succeed first, so the context below writes into tables and
        // migration state that the CLI itself created.
        Assert.Equal(0, Cli.Run("db", "schema", "-cn", connectionString).ExitCode);

        using var db = new PowerShellUniversal.SQLite.PsuDbContext(connectionString);
        var alice = new Identity { Id = 5, Name = "alice", PasswordLastSet = new DateTime(2024, 1, 2) };
        var bob = new Identity { Id = 7, Name = "bob" };
        var token = new AppToken { Id = 3, Identity = bob, CreatedBy = alice };
        var computer = new Computer { Id = 4, Name = "host1" };
        var parent = new Job { Id = 21, Identity = alice, Computer = computer, AppToken = token };
        var child = new Job { Id = 22, Identity = bob, Computer = computer, AppToken = token, ParentJob = parent };
        var instance = new TerminalInstance { Id = 6, Identity = bob, Terminal = "pwsh" };
        var other = new TerminalInstance { Id = 8, Identity = alice, Terminal = "pwsh" };
        db.AddRange(alice, bob, new AppToken { Id = 2, Identity = alice, CreatedBy = alice }, token, computer, parent, child, instance, other,
            new JobFeedback { Job = parent }, new JobOutput { Job = parent }, new JobOutput { Job = parent },
            new JobPipelineOutput { Job = parent }, new JobParameter { Job = parent },
            new JobFeedback { Job = child }, new JobOutput { Job = child }, new JobPipelineOutput { Job = child }, new JobParameter { Job = child },
            new TerminalHistory { TerminalInstance = instance }, new TerminalHistory { TerminalInstance = other }, new Notification { Identity = alice },
            new SecretVariable { Name = "secret", Value = "v" }, new GitSettings { Remote = "r", Branch = "main" },
            new GitStatus(), new License(), new HealthCheck(), new VariableValue());
        // One SaveChanges writes the whole graph, with EF Core ordering the inserts by the
        // navigation links set above.
        db.SaveChanges();
        return connectionString;
    }

    static void AssertCopied(PSUDataContext target)
    {
        // Disposes the context that is passed in, so callers hand it over and must not use it
        // afterward.
        using (target)
        {
            Assert.Equal(2, target.Identity.Count());
            Assert.All(new[] { target.GitSettings.Count(), target.GitStatus.Count(), target.Licenses.Count(), target.SecretVariables.Count(),
                target.HealthChecks.Count(), target.VariableValues.Count() }, count => Assert.Equal(1, count));
            // Counting by the identity's name rather than by an id checks that the notification
            // was relinked to alice.
            Assert.Equal(1, target.Notification.Count(m => m.Identity.Name == "alice"));

            var token = target.AppToken.Include(m => m.Identity).Include(m => m.CreatedBy).Single(m => m.Identity.Name == "bob");
            Assert.Equal(("bob", "alice"), (token.Identity.Name, token.CreatedBy.Name));

            // The parent is found as the only job without a parent, and its token id is compared
            // with the token just loaded, not with the source id 3.
            var parent = target.Job.Include(m => m.Identity).Include(m => m.Computer).Include(m => m.AppToken).Single(m => m.ParentJob == null);
            Assert.Equal(("alice", "host1", token.Id), (parent.Identity.Name, parent.Computer.Name, parent.AppToken.Id));
            var child = target.Job.Include(m => m.ParentJob).Include(m => m.Identity).Single(m => m.ParentJob != null);
            Assert.Equal((parent.Id, "bob"), (child.ParentJob.Id, child.Identity.Name));

            // The expected counts follow NewSource: the parent had two JobOutput rows and the
            // child one, and each job had one feedback, pipeline output and parameter row.
            foreach (var (job, outputs) in new[] { (parent.Id, 2), (child.Id, 1) })
            {
                Assert.Equal(outputs, target.JobOutput.Count(m => m.Job.Id == job));
                Assert.Equal(1, target.JobFeedback.Count(m => m.Job.Id == job));
                Assert.Equal(1, target.JobPipelineOutput.Count(m => m.Job.Id == job));
                Assert.Equal(1, target.JobParameter.Count(m => m.Job.Id == job));
            }

            // Sorting makes the check independent of row order, while each history row must still
            // reach its own instance and each instance its own identity.
            Assert.Equal(new[] { "pwsh alice", "pwsh bob" },
                target.TerminalHistory.Select(m => m.TerminalInstance.Terminal + " " + m.TerminalInstance.Identity.Name).OrderBy(m => m));
        }
    }
}
