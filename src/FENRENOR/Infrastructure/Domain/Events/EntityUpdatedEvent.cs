/*
 * Domain event that carries an updated entity, which must derive from EntityBase<TKey>, together
 * with the time supplied for the event.
 */
using FENRENOR.Infrastructure.Domain.Entities;

namespace FENRENOR.Infrastructure.Domain.Events;

public class EntityUpdatedEvent<TEntity, TKey> : IDomainEvent
    where TEntity : EntityBase<TKey>
{
    public TEntity Entity { get; }
    public DateTime EventDateTime { get; }
    public EntityUpdatedEvent(TEntity entity, DateTime eventDateTime)
    {
        Entity = entity;
        EventDateTime = eventDateTime;
    }
}
