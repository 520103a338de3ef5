/*
 * Dispatches domain events to handlers found by reflection. RegisterHandlers scans an assembly at
 * startup, registers each type implementing IDomainEventHandler<> as transient, and appends it to
 * a static list. DispatchAsync walks that list, resolves each matching handler from the instance's
 * provider, and awaits the handlers one at a time in registration order. Until RegisterHandlers
 * has run, events reach no handler.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace FENRENOR.Infrastructure.Domain.Events
{
    public class DomainEvents : IDomainEvents
    {
        /// <summary>
        /// Static, so handlers registered at startup are shared by every instance; each instance
        /// dispatches through its own provider.
        /// </summary>
        private static readonly List<Type> Handlers = new();
        private readonly IServiceProvider _serviceProvider;

        public DomainEvents(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }
        public async Task DispatchAsync(IDomainEvent domainEvent, CancellationToken cancellationToken = default)
        {
            foreach (var handler in Handlers)
            {
                // The handler's type argument must equal the event's runtime type exactly, so a
                // handler written for a base event type or an interface is skipped.
                var isHandler = handler
                    .GetInterfaces()
                    .Any(x => x.IsGenericType && 
                              x.GetGenericTypeDefinition() == typeof(IDomainEventHandler<>) && 
                              x.GenericTypeArguments[0] == domainEvent.GetType());
                if (!isHandler)
                {
                    continue;
                }

                // A handler type that this provider cannot resolve yields null and is skipped.
                dynamic handle = _serviceProvider.GetService(handler);
                if (handle != null)
                {
                    // The dynamic call chooses the HandleAsync overload at run time from the
                    // event's concrete type, so a handler for several events gets the matching
                    // one.
                    await handle.HandleAsync((dynamic)domainEvent, cancellationToken);
                }
            }
        }

        public static void RegisterHandlers(Assembly assembly, IServiceCollection services)
        {
            var handlers = assembly.GetTypes()
                .Where(x => x
                    .GetInterfaces()
                    .Any(y => y.IsGenericType && y.GetGenericTypeDefinition() == typeof(IDomainEventHandler<>)))
                .ToList();

            foreach (var handler in handlers)
            {
                services.AddTransient(handler);
            }
            // Registering the same assembly twice lists each handler twice, so it then runs twice
            // per event.
            Handlers.AddRange(handlers);
        }
    }
}
