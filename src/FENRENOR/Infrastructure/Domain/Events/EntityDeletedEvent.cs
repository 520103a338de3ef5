/*
 * Domain event that carries a deleted entity, which must derive from EntityBase<TKey>, together
 * with the time supplied for the event.
 */
using FENRENOR.Infrastructure.Domain.Entities;

namespace FENRENOR.Infrastructure.Domain.Events;

public class EntityDeletedEvent<TEntity, TKey> : IDomainEvent
    where TEntity : EntityBase<TKey>
{
    public TEntity Entity { get; }
    public DateTime EventDateTime { get; }

    public EntityDeletedEvent(TEntity entity, DateTime eventDateTime)
    {
        Entity = entity;
        EventDateTime = eventDateTime;
    }

}
