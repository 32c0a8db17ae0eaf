// Stand-in for the server's git service, which is not to be had: clones, pulls and pushes the
// repository folder of Data:RepositoryPath through LibGit2Sharp, with the remote, branch and
// credentials of the newest GitSettings row.
using LibGit2Sharp;
using Microsoft.Extensions.Configuration;
using PowerShellUniversal.SQLite;

namespace PowerShellUniversal.Git
{
    public class GitService : IGitService
    {
        private readonly IConfiguration _configuration;
        private readonly PsuDbContext _context;

        public GitService(IConfiguration configuration, PsuDbContext context)
        {
            _configuration = configuration;
            _context = context;
        }

        private string RepositoryPath => _configuration["Data:RepositoryPath"];

        private GitSettings Settings => _context.GitSettings.OrderByDescending(m => m.Id).First();

        public void Initialize()
        {
            if (Repository.IsValid(RepositoryPath))
            {
                return;
            }

            var settings = Settings;
            Repository.Clone(settings.Remote, RepositoryPath, new CloneOptions(FetchOptions(settings)) { BranchName = settings.Branch });
        }

        public void Pull()
        {
            var settings = Settings;
            using var repository = new Repository(RepositoryPath);
            var remote = Origin(repository, settings);
            Commands.Fetch(repository, remote.Name, new[] { $"+refs/heads/{settings.Branch}:refs/remotes/{remote.Name}/{settings.Branch}" }, FetchOptions(settings), null);
            repository.Merge(repository.Branches[$"{remote.Name}/{settings.Branch}"], Signature(repository), new MergeOptions());
        }

        public void Push()
        {
            var settings = Settings;
            using var repository = new Repository(RepositoryPath);
            Commands.Stage(repository, "*");
            if (repository.RetrieveStatus().IsDirty)
            {
                var signature = Signature(repository);
                repository.Commit("Changes pushed by psucli", signature, signature);
            }

            repository.Network.Push(Origin(repository, settings), $"refs/heads/{settings.Branch}", new PushOptions { CredentialsProvider = Credentials(settings) });
        }

        private static Remote Origin(Repository repository, GitSettings settings)
        {
            if (repository.Network.Remotes["origin"] is null)
            {
                return repository.Network.Remotes.Add("origin", settings.Remote);
            }

            repository.Network.Remotes.Update("origin", r => r.Url = settings.Remote);
            return repository.Network.Remotes["origin"];
        }

        private static FetchOptions FetchOptions(GitSettings settings) => new FetchOptions { CredentialsProvider = Credentials(settings) };

        private static LibGit2Sharp.Handlers.CredentialsHandler Credentials(GitSettings settings)
        {
            if (settings.UserName is null && settings.Password is null)
            {
                return null;
            }

            return (_, _, _) => new UsernamePasswordCredentials { Username = settings.UserName, Password = settings.Password };
        }

        private static Signature Signature(Repository repository) =>
            repository.Config.BuildSignature(DateTimeOffset.Now) ?? new Signature("psucli", "psucli@localhost", DateTimeOffset.Now);
    }
}
