/*
 * Dispatches any domain event asynchronously; the cancellation token is optional.
 */
namespace FENRENOR.Infrastructure.Domain.Events;

public interface IDomainEvents
{
    Task DispatchAsync(IDomainEvent domainEvent, CancellationToken cancellationToken = default);
}
