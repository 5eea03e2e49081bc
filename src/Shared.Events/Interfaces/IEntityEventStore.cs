/*
 * Contract for raising entity events and reading back the raised ones.
 */
namespace Shared.Events.Interfaces;

public interface IEntityEventStore
{
    IReadOnlyList<IEntityEvent> Events { get; }

    Task Raise(IEntityEvent entityEvent);
}
