/*
 * Converts a LiteDB database file to SQLite in place, after first copying it to a backup. A
 * temporary SQLite file is migrated, then each kind of record is copied over in turn and saved
 * before the next, so later sections can look up rows already written. References to identities
 * and computers are re-pointed by Name, while references to tokens, terminal instances and parent
 * jobs use Id, so each points at the row in the new store. Jobs are moved in pages of ten
 * top-level jobs, each with its children, feedback, output, pipeline output and parameters.
 * Finally the original file is deleted and replaced by a copy of the SQLite file.
 */
using UniversalAutomation;
using PowerShellUniversal;
using System.Diagnostics;
using PowerShellUniversal.SQLite;
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace PSUDatabase;

public class LiteDBConverter 
{
    /// <summary>
    /// The path must name an existing LiteDB file; progress lines are prefixed with the elapsed
    /// time.
    /// </summary>
    public static void Convert(string path)
    {
        Stopwatch stopwatch = new Stopwatch();
        stopwatch.Start();
        Console.WriteLine($"[{stopwatch.Elapsed}] Converting LiteDB database to SQLite at {path}.");
        // For a file named "data.db" the backup is "data.bak" in the same folder.
        var backupPath = System.IO.Path.ChangeExtension(path, "bak");
        Console.WriteLine($"[{stopwatch.Elapsed}] Creating backup at {backupPath}.");
        // Copy does not overwrite, so if the backup file already exists this throws before
        // anything else is touched.
        System.IO.File.Copy(path, backupPath);

        // GetTempFileName creates an empty file; Migrate below builds the schema inside it.
        var sqlitePath = System.IO.Path.GetTempFileName();

        using (var liteDb = new LiteDBv5Database(path))
        using (var db = new PsuDbContext($"Data Source={sqlitePath}", null))
        {
            db.Database.Migrate();

            Console.WriteLine($"[{stopwatch.Elapsed}] Moving identities.");
            foreach (var identity in liteDb.Identities.Get())
            {
                db.Identity.Add(identity);
            }
            // Saving here matters because the lookups below query the SQLite store, which sees
            // only saved rows.
            db.SaveChanges();

            Console.WriteLine($"[{stopwatch.Elapsed}] Moving app tokens.");
            // The related identities are loaded so their names are available for matching.
            var appTokens = liteDb.AppTokens.Include(m => m.Identity).Include(m => m.CreatedBy).ToArray();

            for (var i = 0; i < appTokens.Length; i++)
            {
                var appToken = appTokens[i];

                if (appToken.Identity is not null)
                {
                    // The token now refers to the identity row already saved in SQLite rather than
                    // the separate object loaded from LiteDB; with no matching name the reference
                    // becomes null.
                    appToken.Identity = db.Identity.FirstOrDefault(i => i.Name == appToken.Identity.Name);
                }

                if (appToken.CreatedBy is not null)
                {
                    appToken.CreatedBy = db.Identity.FirstOrDefault(i => i.Name == appToken.CreatedBy.Name);
                }

                db.AppToken.Add(appToken);
            }
            db.SaveChanges();

            Console.WriteLine($"[{stopwatch.Elapsed}] Moving git statuses.");
            // Records with no references to re-point are added exactly as loaded.
            foreach (var gitStatus in liteDb.GitStatus.Get())
            {
                db.GitStatus.Add(gitStatus);
            }
            db.SaveChanges();

            Console.WriteLine($"[{stopwatch.Elapsed}] Moving git settings.");
            foreach (var gitSetting in liteDb.GitSettings.Get())
            {
                db.GitSettings.Add(gitSetting);
            }
            db.SaveChanges();

            Console.WriteLine($"[{stopwatch.Elapsed}] Moving licenses.");
            foreach (var license in liteDb.Licenses.Get())
            {
                db.Licenses.Add(license);
            }
            db.SaveChanges();

            Console.WriteLine($"[{stopwatch.Elapsed}] Moving secrets.");
            foreach (var secret in liteDb.Secrets.Get())
            {
                db.SecretVariables.Add(secret);
            }
            db.SaveChanges();

            Console.WriteLine($"[{stopwatch.Elapsed}] Moving terminal instances.");
            var terminalInstances = liteDb.TerminalInstances.Include(m => m.Identity).ToArray();

            for (var i = 0; i < terminalInstances.Length; i++)
            {
                var item = terminalInstances[i];
                
                if (item.Identity is not null)
                {
                    item.Identity = db.Identity.FirstOrDefault(i => i.Name == item.Identity.Name);
                    // Only instances that have an identity are added; an instance without one is
                    // not copied.
                    db.TerminalInstance.Add(item);
                }
            }
            db.SaveChanges();


            Console.WriteLine($"[{stopwatch.Elapsed}] Moving terminal history.");

            var terminalHistories = liteDb.TerminalHistories.Include(m => m.TerminalInstance).ToArray();

            for (var i = 0; i < terminalHistories.Length; i++)
            {
                var item = terminalHistories[i];

                // The instance is matched by its Id, which the copy keeps.
                if (item.TerminalInstance is not null)
                {
                    // If the instance was not copied at 283, no match is found and the history
                    // entry is saved with no instance.
                    item.TerminalInstance = db.TerminalInstance.FirstOrDefault(i => i.Id == item.TerminalInstance.Id);
                }
                db.TerminalHistory.Add(item);
            }
            db.SaveChanges();
            

            Console.WriteLine($"[{stopwatch.Elapsed}] Moving notifications.");

            var notifications = liteDb.Notifications.Include(m => m.Identity).ToArray();

            for (var i = 0; i < notifications.Length; i++)
            {
                var item = notifications[i];
                
                if (item.Identity is not null)
                {
                    item.Identity = db.Identity.FirstOrDefault(i => i.Name == item.Identity.Name);
                }

                // Unlike terminal instances, notifications are added whether or not they have an
                // identity.
                db.Notification.Add(item);
            }
            db.SaveChanges();

            Console.WriteLine($"[{stopwatch.Elapsed}] Moving health checks.");
            foreach (var healthCheck in liteDb.HealthChecks.Get())
            {
                db.HealthChecks.Add(healthCheck);
            }
            db.SaveChanges();

            Console.WriteLine($"[{stopwatch.Elapsed}] Moving computers.");
            foreach (var computer in liteDb.Computers.Get())
            {
                db.Computer.Add(computer);
            }
            db.SaveChanges();

            Console.WriteLine($"[{stopwatch.Elapsed}] Moving variable values.");
            foreach (var variableValue in liteDb.VariableValues.Get())
            {
                db.VariableValues.Add(variableValue);
            }
            db.SaveChanges();

            // The total is the bound for paging: 25 jobs gives pages starting at 0, 10 and 20,
            // holding 10, 10 and 5 jobs.
            var jobsCount = liteDb.Jobs.Count();
            Console.WriteLine($"[{stopwatch.Elapsed}] Moving {jobsCount} jobs.");


            Console.WriteLine($"[{stopwatch.Elapsed}] Loading {liteDb.JobOutput.Count()} job output....");

            // All job output is loaded into memory once and filtered per job below, while
            // feedback, pipeline output and parameters are queried for each job.
            var allJobOutput = liteDb.JobOutput.ToArray();

            // Each page is ordered by Id descending, so the newest jobs are moved first.
            for (var i = 0; i < jobsCount; i += 10)
            {
                // Get all top level jobs
                var items = liteDb.Jobs.Include(m => m.Identity)
                    .Include(m => m.Computer)
                    .Include(m => m.Children)
                    .Page(x => x.Id, OrderDirection.Descending, i, 10)
                    .ToArray();

                for (var itemid = 0; itemid < items.Length; itemid++)
                {
                    var item = items[itemid];

                    // Only top-level jobs are handled here; a child that appears on a page is
                    // skipped and is instead added with its parent at 416.
                    if (item.ParentJob is null)
                    {
                        if (item.Identity is not null)
                        {
                            // Identities and computers are matched by Name against rows saved in
                            // the earlier sections.
                            item.Identity = db.Identity.FirstOrDefault(x => x.Name == item.Identity.Name);
                        }

                        if (item.Computer is not null)
                        {
                            item.Computer = db.Computer.FirstOrDefault(x => x.Name == item.Computer.Name);
                        }

                        if (item.ParentJob is not null)
                        {
                            item.ParentJob = db.Job.FirstOrDefault(x => x.Id == item.ParentJob.Id);
                        }

                        if (item.AppToken is not null)
                        {
                            item.AppToken = db.AppToken.FirstOrDefault(x => x.Id == item.AppToken.Id);
                        }

                        // The Id is copied to a local for use in the child query below.
                        var itemId = item.Id;

                        Console.WriteLine($"[{stopwatch.Elapsed}] Moving job {itemId}.");
                        db.Job.Add(item);

                        // Get the children

                        var children = liteDb.Jobs.Include(m => m.Identity).Include(m => m.Computer).Where(m => m.ParentJob.Id == itemId).ToArray();

                        // Each child's references are re-pointed the same way as its parent's.
                        for (var childid = 0; childid < children.Length; childid++)
                        {
                            var child = children[childid];
                            if (child.Identity is not null)
                            {
                                child.Identity = db.Identity.FirstOrDefault(x => x.Name == child.Identity.Name);
                            }

                            if (child.Computer is not null)
                            {
                                child.Computer = db.Computer.FirstOrDefault(x => x.Name == child.Computer.Name);
                            }

                            if (child.AppToken is not null)
                            {
                                child.AppToken = db.AppToken.FirstOrDefault(x => x.Id == child.AppToken.Id);
                            }
                            
                            // Pointing the child at the tracked parent object links the two when
                            // the page is saved.
                            child.ParentJob = item;
                            db.Job.Add(child);
                        }


                        // Feedback, output, pipeline output and parameters of the job and of its
                        // children are each re-pointed at the tracked job that they belong to.
                        var owners = children.Append(item).ToDictionary(m => m.Id);
                        // Each record's job is replaced by the tracked job with the same Id; the
                        // lookup always finds a key because the query selects only those Ids, and
                        // a duplicate Id among the jobs would make ToDictionary throw.
                        var feedback = owners.Keys.SelectMany(id => liteDb.JobFeedback.Where(m => m.Job.Id == id)).ToArray();

                        for (var fid = 0; fid < feedback.Length; fid++)
                        {
                            var f = feedback[fid];
                            f.Job = owners[f.Job.Id];
                            db.JobFeedback.Add(f);
                        }

                        // Output whose job is null is filtered out and never copied.
                        var jobOutput = allJobOutput.Where(m => m.Job is not null && owners.ContainsKey(m.Job.Id)).ToArray();

                        if (jobOutput.Length > 0)
                        {
                            Console.WriteLine($"[{stopwatch.Elapsed}] Moving {jobOutput.Length} job output for job {item.Id}.");
                        }

                        for (var outputid = 0; outputid < jobOutput.Length; outputid++)
                        {
                            var output = jobOutput[outputid];
                            output.Job = owners[output.Job.Id];
                            db.JobOutput.Add(output);
                        }

                        var pipelineOutput = owners.Keys.SelectMany(id => liteDb.JobPipelineOutput.Where(m => m.Job.Id == id)).ToArray();

                        for (var outputid = 0; outputid < pipelineOutput.Length; outputid++)
                        {
                            var output = pipelineOutput[outputid];
                            output.Job = owners[output.Job.Id];
                            db.JobPipelineOutput.Add(output);
                        }

                        var jobParameters = owners.Keys.SelectMany(id => liteDb.JobParameters.Where(m => m.Job.Id == id)).ToArray();

                        for (var parameterid = 0; parameterid < jobParameters.Length; parameterid++)
                        {
                            var parameter = jobParameters[parameterid];
                            parameter.Job = owners[parameter.Job.Id];
                            db.JobParameter.Add(parameter);
                        }
                    }
                }
                    
                // Each page of jobs and everything attached to them are saved together.
                db.SaveChanges();

                // The last page may be short, so the count stops at the total: with 25 jobs, the
                // final line says 25.
                Console.WriteLine($"[{stopwatch.Elapsed}] Batch complete. Processed {Math.Min(i + 10, jobsCount)} jobs.");    
            }

            Console.WriteLine($"[{stopwatch.Elapsed}] Performing cleanup.");
            // Both databases are released before the files they use are deleted or copied.
            liteDb.Dispose();
            db.Dispose();
            System.Threading.Thread.Sleep(1000);
            // Only the original is deleted; the backup made at the start remains.
            System.IO.File.Delete(path);
            // Replaces the original file in place with the converted SQLite file, then removes the
            // temp file.
            System.IO.File.Copy(sqlitePath, path);
            // After the copy the temporary SQLite file is no longer needed.
            System.IO.File.Delete(sqlitePath);
            Console.WriteLine($"[{stopwatch.Elapsed}] Conversion complete.");
        }
    }
}
