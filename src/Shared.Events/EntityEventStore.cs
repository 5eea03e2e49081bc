using Shared.Events.Interfaces;

namespace Shared.Events;

/// <summary>
/// Keeps the events raised in one scope, in the order they were raised.
/// </summary>
public class EntityEventStore : IEntityEventStore
{
    private readonly List<IEntityEvent> _events = new();

    public IReadOnlyList<IEntityEvent> Events => _events;

    public Task Raise(IEntityEvent entityEvent)
    {
        _events.Add(entityEvent);
        return Task.CompletedTask;
    }
}
