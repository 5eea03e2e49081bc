/*
 * Common contract for BaseEntity types: find by id with includes, list with an optional predicate,
 * tracking and includes, save returning the id, and delete.
 */
using System.Linq.Expressions;
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IEntityService<T> where T : BaseEntity
{
    Task<T?> FindByIdAsync(Guid id, params string[]? includes);

    Task<List<T>> GetAllAsync(Expression<Func<T, bool>>? predicate = null, bool asTracking = false, string[]? includes = null);

    Task<Guid> SaveAsync(T entity);

    Task DeleteAsync(Guid id);
}
