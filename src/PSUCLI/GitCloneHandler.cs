/*
 * Handles a git clone command by saving options.Path under the Data:RepositoryPath key, storing
 * the remote URL, user name, password and branch as a new GitSettings row, then initializing the
 * git service and pulling. HandleAsync returns 0 once all the calls complete without throwing.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using PowerShellUniversal;
using UniversalAutomation;

namespace PSUCLI;

public class GitCloneHandler : ICommandOptionsHandler<GitOptions>
{
    private IGitService _gitService;
    private IDatabase _database;
    private DynamicConfigurationProvider _configurationProvider;

    public GitCloneHandler(IGitService gitService, IDatabase database, DynamicConfigurationProvider configurationProvider)
    {
        _gitService = gitService;
        _database = database;
        _configurationProvider = configurationProvider;
    }
    public async Task<int> HandleAsync(GitOptions options, CancellationToken cancellationToken)
    {
        _configurationProvider.Provider.Add("Data:RepositoryPath", options.Path);

        await _database.GitSettings.InsertAsync(new GitSettings { Remote = options.Url, UserName = options.UserName, Password = options.Password, Branch = options.Branch });
        // The settings insert is awaited first, so the row is written before Initialize runs, and
        // Initialize runs before Pull.
        _gitService.Initialize();
        _gitService.Pull();

        return 0;
    }
}
