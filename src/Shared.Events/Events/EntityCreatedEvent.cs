/*
 * Event carrying the key of a newly created TEntity.
 */
using Shared.Events.Interfaces;

namespace Shared.Events.Events;

public record EntityCreatedEvent<TEntity, TKey>(TKey Id) : IEntityEvent
{
    public Type EntityType => typeof(TEntity);
}
