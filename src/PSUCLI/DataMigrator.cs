/*
 * Copies the rows of one PSUDataContext into another, table by table, through the single Transfer
 * method. Each table is read from the source, its keys are zeroed, and its rows are added to the
 * target and saved. Tables are moved in an order where identities and computers come before the
 * rows that link to them by name. Terminal history and job rows are relinked through maps from
 * source ids to the moved objects. Jobs are moved in pages of ten, and each top-level job is saved
 * together with its children and their feedback, output, pipeline output and parameters.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Extensibility;

namespace PSUCLI;

public class DataMigrator
{
    private ILogger<DataMigrator> _logger;

    public DataMigrator(ILogger<DataMigrator> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Transfer disposes both contexts when it finishes, so a caller must not use either
    /// afterwards. Each table gets its own save, so a failure midway leaves the earlier tables
    /// already written to the target.
    /// </summary>
    public async Task Transfer(PSUDataContext source, PSUDataContext target)
    {
        var sw = Stopwatch.StartNew();
        // Maps a terminal instance's source id to the same object after its key is zeroed, so that
        // history rows can find the instance the target will insert.
        var terminalInstanceMap = new Dictionary<long, TerminalInstance>();

        _logger.LogInformation($"[{sw.Elapsed}] Moving identities.");
        foreach (var identity in source.Identity.ToList())
        {
            // A zero key is EF Core's unset value, which lets the target assign its own key on
            // insert. Rows therefore get new ids, and links between tables are rebuilt by name or
            // through the maps.
            identity.Id = 0;
            target.Identity.Add(identity);
        }
        await target.SaveChangesAsync();

        _logger.LogInformation($"[{sw.Elapsed}] Moving app tokens.");
        // Identity and CreatedBy are included so that their names can be read for the lookups
        // below.
        var appTokens = source.AppToken.Include(m => m.Identity).Include(m => m.CreatedBy).ToArray();
        for (var i = 0; i < appTokens.Length; i++)
        {
            var appToken = appTokens[i];
            if (appToken.Identity is not null)
            {
                // Relinks to the target identity with the same name. If no identity matches, the
                // link becomes null, and with duplicate names the first match returned is taken.
                appToken.Identity = target.Identity.FirstOrDefault(i => i.Name == appToken.Identity.Name);
            }

            if (appToken.CreatedBy is not null)
            {
                appToken.CreatedBy = target.Identity.FirstOrDefault(i => i.Name == appToken.CreatedBy.Name);
            }

            appToken.Id = 0;
            target.AppToken.Add(appToken);
            // Saved once per token, while the other tables are saved once after their loop.
            await target.SaveChangesAsync();
        }

        _logger.LogInformation($"[{sw.Elapsed}] Moving git statuses.");
        foreach (var status in source.GitStatus.ToList())
        {
            status.Id = 0;
            target.GitStatus.Add(status);
        }
        await target.SaveChangesAsync();

        _logger.LogInformation($"[{sw.Elapsed}] Moving git settings.");
        foreach (var setting in source.GitSettings.ToList())
        {
            setting.Id = 0;
            target.GitSettings.Add(setting);
        }
        await target.SaveChangesAsync();

        _logger.LogInformation($"[{sw.Elapsed}] Moving licenses.");
        foreach (var license in source.Licenses.ToList())
        {
            license.Id = 0;
            target.Licenses.Add(license);
        }
        await target.SaveChangesAsync();

        _logger.LogInformation($"[{sw.Elapsed}] Moving secrets.");
        foreach (var variable in source.SecretVariables.ToList())
        {
            variable.Id = 0;
            target.SecretVariables.Add(variable);
        }
        await target.SaveChangesAsync();

        _logger.LogInformation($"[{sw.Elapsed}] Moving terminal instances.");
        // Read untracked, so that the history rows below still hold the source ids.
        var terminalInstances = source.TerminalInstance.AsNoTracking().Include(m => m.Identity).ToArray();
        for (var i = 0; i < terminalInstances.Length; i++)
        {
            var instance = terminalInstances[i];
            // Instances without an identity are neither added to the target nor put in the map.
            if (instance.Identity is not null)
            {
                instance.Identity = target.Identity.FirstOrDefault(i => i.Name == instance.Identity.Name);
                // Recorded under the source id before that id is zeroed; for example, source
                // instance 7 is stored under key 7, and then its Id becomes 0.
                terminalInstanceMap.Add(instance.Id, instance);
                instance.Id = 0;
                target.TerminalInstance.Add(instance);
            }
        }
        await target.SaveChangesAsync();

        _logger.LogInformation($"[{sw.Elapsed}] Moving terminal history.");
        var terminalHistory = source.TerminalHistory.Include(m => m.TerminalInstance).ToArray();
        for (var i = 0; i < terminalHistory.Length; i++)
        {
            var history = terminalHistory[i];
            if (history.TerminalInstance is not null)
            {
                // Matched by the source id; an instance that was not copied leaves the link null.
                history.TerminalInstance = terminalInstanceMap.GetValueOrDefault(history.TerminalInstance.Id);
            }

            history.Id = 0;
            target.TerminalHistory.Add(history);
        }
        await target.SaveChangesAsync();

        _logger.LogInformation($"[{sw.Elapsed}] Moving notifications.");
        var notifications = source.Notification.Include(m => m.Identity).ToArray();
        for (var i = 0; i < notifications.Length; i++)
        {
            var note = notifications[i];
            if (note.Identity is not null)
            {
                note.Identity = target.Identity.FirstOrDefault(i => i.Name == note.Identity.Name);
            }

            note.Id = 0;
            target.Notification.Add(note);
        }
        await target.SaveChangesAsync();

        _logger.LogInformation($"[{sw.Elapsed}] Moving health checks.");
        foreach (var check in source.HealthChecks.ToList())
        {
            check.Id = 0;
            target.HealthChecks.Add(check);
        }
        await target.SaveChangesAsync();

        _logger.LogInformation($"[{sw.Elapsed}] Moving computers.");
        foreach (var computer in source.Computer.ToList())
        {
            computer.Id = 0;
            target.Computer.Add(computer);
        }
        await target.SaveChangesAsync();

        _logger.LogInformation($"[{sw.Elapsed}] Moving variable values.");
        foreach (var variable in source.VariableValues.ToList())
        {
            variable.Id = 0;
            target.VariableValues.Add(variable);
        }
        await target.SaveChangesAsync();

        // Counted once, and the paging below runs against this total. For example, with 25 jobs
        // the loop reads pages at offsets 0, 10 and 20.
        var totalJobs = source.Job.Count();
        _logger.LogInformation($"[{sw.Elapsed}] Moving {totalJobs} jobs.");

        for (var i = 0; i < totalJobs; i += 10)
        {
            // Ordered by Id so that Skip and Take walk the jobs in a fixed order, ten at a time.
            var jobs = source.Job.Include(m => m.Identity).Include(m => m.Computer).Include(m => m.Children).OrderBy(m => m.Id).Skip(i).Take(10).ToArray();

            foreach (var job in jobs)
            {
                // Only jobs whose ParentJob is null here take this branch; child jobs are moved
                // with their parent below.
                if (job.ParentJob is null)
                {
                    if (job.Identity is not null)
                    {
                        job.Identity = target.Identity.FirstOrDefault(x => x.Name == job.Identity.Name);
                    }

                    if (job.Computer is not null)
                    {
                        job.Computer = target.Computer.FirstOrDefault(x => x.Name == job.Computer.Name);
                    }

                    // The source context hands each job and child the token object that was moved
                    // above, so their AppToken already links the target's token.

                    var jobId = job.Id;
                    job.Id = 0;

                    _logger.LogInformation($"[{sw.Elapsed}] Moving job {jobId}.");
                    target.Job.Add(job);

                    // Maps each source job id to the object that will be inserted, starting with
                    // the top-level job, so that the rows read below can be relinked. For example,
                    // top-level job 40 with child 41 gives keys 40 and 41.
                    var owners = new Dictionary<long, Job> { [jobId] = job };
                    // Children are found by the parent's source id, which is held in jobId because
                    // job.Id is already zero.
                    var childJobs = source.Job.Where(m => m.ParentJob.Id == jobId).ToArray();
                    for (var y = 0; y < childJobs.Length; y++)
                    {
                        var child = childJobs[y];
                        if (child.Identity is not null)
                        {
                            child.Identity = target.Identity.FirstOrDefault(x => x.Name == child.Identity.Name);
                        }

                        if (child.Computer is not null)
                        {
                            child.Computer = target.Computer.FirstOrDefault(x => x.Name == child.Computer.Name);
                        }

                        // The child's source id is recorded before it is zeroed and the child is
                        // linked to its new parent.
                        owners.Add(child.Id, child);
                        child.Id = 0;
                        child.ParentJob = job;
                        target.Job.Add(child);
                    }

                    // The rows of the job and of its children, read untracked so that each still
                    // holds its source job id.
                    var ownerIds = owners.Keys.ToArray();
                    // The rows for every job in owners are read in one query per table.
                    var feedback = source.JobFeedback.AsNoTracking().Include(m => m.Job).Where(m => ownerIds.Contains(m.Job.Id)).ToArray();
                    foreach (var item in feedback)
                    {
                        item.Id = 0;
                        // The untracked row's Job is a separate object that still carries the
                        // source id, so owners swaps it for the object being inserted. For
                        // example, a row of job 41 is linked to the child added above.
                        item.Job = owners[item.Job.Id];
                        target.JobFeedback.Add(item);
                    }

                    var output = source.JobOutput.AsNoTracking().Include(m => m.Job).Where(m => ownerIds.Contains(m.Job.Id)).ToArray();
                    if (output.Length > 0)
                    {
                        _logger.LogInformation($"[{sw.Elapsed}] Moving {output.Length} job output for job {jobId}.");
                    }

                    foreach (var item in output)
                    {
                        item.Id = 0;
                        item.Job = owners[item.Job.Id];
                        target.JobOutput.Add(item);
                    }

                    var pipeline = source.JobPipelineOutput.AsNoTracking().Include(m => m.Job).Where(m => ownerIds.Contains(m.Job.Id)).ToArray();
                    foreach (var item in pipeline)
                    {
                        item.Id = job.Id;
                        item.Job = owners[item.Job.Id];
                        target.JobPipelineOutput.Add(item);
                    }

                    var parameters = source.JobParameter.AsNoTracking().Include(m => m.Job).Where(m => ownerIds.Contains(m.Job.Id)).ToArray();
                    foreach (var item in parameters)
                    {
                        item.Id = 0;
                        item.Job = owners[item.Job.Id];
                        target.JobParameter.Add(item);
                    }

                    // One save per top-level job writes the job, its children and all of their
                    // rows together.
                    await target.SaveChangesAsync();
                }
            }
            // The last page may be short, so the count stops at the total.
            _logger.LogInformation($"[{sw.Elapsed}] Batch complete. Processed {Math.Min(i + 10, totalJobs)} jobs.");
        }

        _logger.LogInformation($"[{sw.Elapsed}] Performing cleanup.");

        await source.DisposeAsync();
        await target.DisposeAsync();

        _logger.LogInformation($"[{sw.Elapsed}] Conversion complete.");
    }
}
