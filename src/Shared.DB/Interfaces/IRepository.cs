using System.Linq.Expressions;
using Shared.Common.Entities;

namespace Shared.DB.Interfaces;

/// <summary>
/// Reads entities without tracking them, and writes exactly the one entity handed in.
/// </summary>
public interface IRepository<T> where T : BaseEntity
{
    Task<T?> FindByIdAsync(Guid id, string[]? includes = null);

    Task<List<T>> GetAllAsync(Expression<Func<T, bool>>? predicate = null, string[]? includes = null, bool asTracking = false);

    Task<List<T>> GetByAsync<TValue>(Expression<Func<T, TValue>> selector, TValue value, string[]? includes = null);

    Task<T?> FindByAsync<TValue>(Expression<Func<T, TValue>> selector, TValue value, string[]? includes = null);

    Task<T> AddAsync(T entity);

    Task<T> UpdateAsync(T entity);

    Task DeleteAsync(T entity);
}
