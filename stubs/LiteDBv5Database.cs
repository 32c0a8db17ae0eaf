// Stand-in for the server's reader of its LiteDB 5 data files, which is not to be had: one
// collection per kind of row, read through the LiteDB package.
using System.Collections;
using System.Linq.Expressions;
using LiteDB;

namespace PowerShellUniversal
{
    public enum OrderDirection
    {
        Ascending,
        Descending
    }

    public sealed class LiteDBv5Database : IDisposable
    {
        private readonly LiteDatabase _database;

        public LiteDBv5Database(string path)
        {
            _database = new LiteDatabase(path);
        }

        public LiteDBv5Collection<Identity> Identities => Collection<Identity>();
        public LiteDBv5Collection<AppToken> AppTokens => Collection<AppToken>();
        public LiteDBv5Collection<GitStatus> GitStatus => Collection<GitStatus>();
        public LiteDBv5Collection<GitSettings> GitSettings => Collection<GitSettings>();
        public LiteDBv5Collection<License> Licenses => Collection<License>();
        public LiteDBv5Collection<SecretVariable> Secrets => Collection<SecretVariable>();
        public LiteDBv5Collection<TerminalInstance> TerminalInstances => Collection<TerminalInstance>();
        public LiteDBv5Collection<TerminalHistory> TerminalHistories => Collection<TerminalHistory>();
        public LiteDBv5Collection<Notification> Notifications => Collection<Notification>();
        public LiteDBv5Collection<HealthCheck> HealthChecks => Collection<HealthCheck>();
        public LiteDBv5Collection<Computer> Computers => Collection<Computer>();
        public LiteDBv5Collection<VariableValue> VariableValues => Collection<VariableValue>();
        public LiteDBv5Collection<Job> Jobs => Collection<Job>();
        public LiteDBv5Collection<JobOutput> JobOutput => Collection<JobOutput>();
        public LiteDBv5Collection<JobFeedback> JobFeedback => Collection<JobFeedback>();
        public LiteDBv5Collection<JobPipelineOutput> JobPipelineOutput => Collection<JobPipelineOutput>();
        public LiteDBv5Collection<JobParameter> JobParameters => Collection<JobParameter>();

        // Each collection is named as the property that reads it, as the [BsonRef] names are.
        private LiteDBv5Collection<T> Collection<T>([System.Runtime.CompilerServices.CallerMemberName] string name = null)
            => new LiteDBv5Collection<T>(_database.GetCollection<T>(name));

        public void Dispose() => _database.Dispose();
    }

    public class LiteDBv5Collection<T> : IEnumerable<T>
    {
        private readonly ILiteCollection<T> _collection;

        public LiteDBv5Collection(ILiteCollection<T> collection)
        {
            _collection = collection;
        }

        public IEnumerable<T> Get() => _collection.FindAll();

        public LiteDBv5Collection<T> Include<K>(Expression<Func<T, K>> path) => new LiteDBv5Collection<T>(_collection.Include(path));

        public int Count() => _collection.Count();

        public IEnumerable<T> Where(Expression<Func<T, bool>> predicate) => _collection.Find(predicate);

        public IEnumerable<T> Page<K>(Expression<Func<T, K>> key, OrderDirection direction, int skip, int count)
        {
            var query = direction == OrderDirection.Ascending ? _collection.Query().OrderBy(key) : _collection.Query().OrderByDescending(key);
            return query.Skip(skip).Limit(count).ToEnumerable();
        }

        public IEnumerator<T> GetEnumerator() => Get().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
