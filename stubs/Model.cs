// Stand-in for the server's data model, which is not to be had: only the members that the CLI
// uses. References are navigations; EF Core maps them to shadow foreign keys, and LiteDB stores
// them as references ([BsonRef]) to the collections of LiteDBv5Database.
using LiteDB;

namespace PowerShellUniversal
{
    public class Identity
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string RoleName { get; set; }
        public bool LocalAccount { get; set; }
        public string CredentialVault { get; set; }
        public DateTime PasswordLastSet { get; set; }
    }

    public class SecretVariable
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string Vault { get; set; }
    }

    public class AppToken
    {
        public long Id { get; set; }
        [BsonRef("Identities")]
        public Identity Identity { get; set; }
        [BsonRef("Identities")]
        public Identity CreatedBy { get; set; }
    }

    public class GitSettings
    {
        public long Id { get; set; }
        public string Remote { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Branch { get; set; }
    }

    public class TerminalInstance
    {
        public long Id { get; set; }
        [BsonRef("Identities")]
        public Identity Identity { get; set; }
        public string Terminal { get; set; }
    }

    public class TerminalHistory
    {
        public long Id { get; set; }
        [BsonRef("TerminalInstances")]
        public TerminalInstance TerminalInstance { get; set; }
    }

    public class Notification
    {
        public long Id { get; set; }
        [BsonRef("Identities")]
        public Identity Identity { get; set; }
    }

    public class Computer
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    public class Job
    {
        public long Id { get; set; }
        [BsonRef("Identities")]
        public Identity Identity { get; set; }
        [BsonRef("Computers")]
        public Computer Computer { get; set; }
        [BsonRef("AppTokens")]
        public AppToken AppToken { get; set; }
        [BsonRef("Jobs")]
        public Job ParentJob { get; set; }
        [BsonRef("Jobs")]
        public List<Job> Children { get; set; } = new List<Job>();
    }

    public class JobFeedback
    {
        public long Id { get; set; }
        [BsonRef("Jobs")]
        public Job Job { get; set; }
    }

    public class JobOutput
    {
        public long Id { get; set; }
        [BsonRef("Jobs")]
        public Job Job { get; set; }
    }

    public class JobPipelineOutput
    {
        public long Id { get; set; }
        [BsonRef("Jobs")]
        public Job Job { get; set; }
    }

    public class JobParameter
    {
        public long Id { get; set; }
        [BsonRef("Jobs")]
        public Job Job { get; set; }
    }

    public class GitStatus
    {
        public long Id { get; set; }
    }

    public class License
    {
        public long Id { get; set; }
    }

    public class HealthCheck
    {
        public long Id { get; set; }
    }

    public class VariableValue
    {
        public long Id { get; set; }
    }

    public class Settings
    {
        public long Id { get; set; }
    }
}
