/*
 * A configuration source whose provider is created once, in the constructor, from an in-memory
 * source holding a single database encryption key entry. Build returns that same provider on every
 * call, and the Provider property exposes it.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Memory;

namespace PSUCLI;

public class DynamicConfigurationProvider : IConfigurationSource
{
    public DynamicConfigurationProvider()
    {
        var memory = new MemoryConfigurationSource()
        {
            // Avoid null reference exception on Build
            InitialData = new List<KeyValuePair<string, string>>()
        };

        memory.InitialData = memory.InitialData.Append(new KeyValuePair<string, string>("Secrets:Database:EncryptionKey", "<database-encryption-key>"));

        Provider = new MemoryConfigurationProvider(memory);
    }

    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        return Provider;
    }

    public MemoryConfigurationProvider Provider { get; }
}
