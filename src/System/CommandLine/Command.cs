/*
 * Generic System.CommandLine command whose handler binds parsed options into TOptions by naming
 * convention, creates TOptionsHandler through the service provider, and returns its exit code from
 * HandleAsync.
 */
using System;
using System.CommandLine;
using System.CommandLine.NamingConventionBinder;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;

namespace System.CommandLine
{
    public class Command<TOptions, TOptionsHandler> : Command
        where TOptions : class, ICommandOptions
        where TOptionsHandler : class, ICommandOptionsHandler<TOptions>
    {
        public Command(string name, string description) : base(name, description)
        {
            // The binder supplies the bound options together with the service provider and
            // cancellation token.
            Handler = CommandHandler.Create<TOptions, IServiceProvider, CancellationToken>(HandleOptions);
        }

        static private async Task<int> HandleOptions(
            TOptions options,
            IServiceProvider serviceProvider,
            CancellationToken cancellationToken)

            => await ActivatorUtilities.CreateInstance<TOptionsHandler>(serviceProvider)
                .HandleAsync(options, cancellationToken);
    }
}
