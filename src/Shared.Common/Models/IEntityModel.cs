namespace Shared.Common.Models;

/// <summary>
/// A model that wraps an entity and writes through to it.
/// </summary>
public interface IEntityModel<TEntity>
{
    TEntity GetEntity();
}
