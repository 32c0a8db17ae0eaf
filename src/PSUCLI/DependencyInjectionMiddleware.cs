/*
 * Adds System.CommandLine middleware that builds a fresh service provider for each command
 * invocation and exposes its services to the binding context. Each service type the callback
 * registered is offered both as a single instance and as IEnumerable<T>, resolved only when
 * binding asks for it. The provider lives until the rest of the pipeline finishes and is then
 * disposed.
 */
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Invocation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace PSUCLI;

internal static class DependencyInjectionMiddleware
{
    /// <summary>
    /// Adapter for callers that don't need the invocation context.
    /// </summary>
    public static CommandLineBuilder UseDependencyInjection(this CommandLineBuilder builder, Action<ServiceCollection> configureServices)
    {
        return builder.UseDependencyInjection((_, services) =>
        {
            configureServices(services);
        });
    }

    public static CommandLineBuilder UseDependencyInjection(this CommandLineBuilder builder, Action<InvocationContext, ServiceCollection> configureServices)
    {
        return builder.AddMiddleware(async (context, next) =>
        {
            var services = new ServiceCollection();
            configureServices(context, services);

            // Record service types registered prior to injection
            var serviceTypes = new HashSet<Type>(services.Select(x => x.ServiceType));

            // Ensure singleton injectors are retrieved from services
            services.TryAddSingleton(context.Console);

            // Build service provider
            var serviceProvider = services.BuildServiceProvider();

            try
            {
                // Add service provider as an injectable services
                context.BindingContext.AddService<IServiceProvider>(_ => serviceProvider);

                // Add injectable services
                foreach (var serviceType in serviceTypes)
                {
                    // Add service instance of implementation type
                    context.BindingContext.AddService(serviceType, _ => serviceProvider.GetRequiredService(serviceType));

                    // Provide all services of type as IEnumerable<T>
                    var enumerableType = typeof(IEnumerable<>).MakeGenericType(serviceType);
                    // GetServices returns every registration of the type, while the single binding
                    // above returns the one GetRequiredService picks, which in Microsoft's
                    // container is the last registered.
                    context.BindingContext.AddService(enumerableType, _ => serviceProvider.GetServices(serviceType));
                }

                // Handlers run inside this call, so any services they resolved are disposed once
                // it returns.
                await next(context);
            }
            finally
            {
                if (serviceProvider is not null)
                {
                    await serviceProvider.DisposeAsync();
                }
            }
        });
    }
}
