namespace Shared.Events.Interfaces;

/// <summary>
/// Something that happened to a stored entity of type EntityType.
/// </summary>
public interface IEntityEvent
{
    Type EntityType { get; }
}
