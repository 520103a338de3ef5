/*
 * Handles domain events of one type T asynchronously, with cancellation.
 */
namespace FENRENOR.Infrastructure.Domain.Events;

public interface IDomainEventHandler<T> where T : IDomainEvent
{
    Task HandleAsync(T domainEvent, CancellationToken cancellationToken);
}
