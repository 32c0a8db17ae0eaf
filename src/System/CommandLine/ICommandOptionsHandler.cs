/*
 * Handles one command's options asynchronously and returns an int; TOptions is contravariant.
 */
using System.Threading;
using System.Threading.Tasks;

namespace System.CommandLine
{
    public interface ICommandOptionsHandler<in TOptions>
    {
        Task<int> HandleAsync(TOptions options, CancellationToken cancellationToken);
    }
}
