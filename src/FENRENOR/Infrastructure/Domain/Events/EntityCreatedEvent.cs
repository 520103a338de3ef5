/*
 * Domain event that carries a newly created entity, which must derive from EntityBase<TKey>,
 * together with the time supplied for the event.
 */
using FENRENOR.Infrastructure.Domain.Entities;

namespace FENRENOR.Infrastructure.Domain.Events;

public class EntityCreatedEvent<TEntity, TKey> : IDomainEvent
    where TEntity : EntityBase<TKey>
{
    public TEntity Entity { get; }
    public DateTime EventDateTime { get; }
    public EntityCreatedEvent(TEntity entity, DateTime eventDateTime)
    {
        Entity = entity;
        EventDateTime = eventDateTime;
    }
}
