namespace FENRENOR.Infrastructure.Domain.Events;

/// <summary>
/// Marks a domain event that IDomainEvents dispatches.
/// </summary>
public interface IDomainEvent
{
}
