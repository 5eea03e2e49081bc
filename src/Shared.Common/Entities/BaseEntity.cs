namespace Shared.Common.Entities;

/// <summary>
/// Base of every stored entity; a null Id marks an entity that was never saved.
/// </summary>
public abstract class BaseEntity
{
    public Guid? Id { get; set; }
}
