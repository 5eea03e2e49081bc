/*
 * Generic EF Core repository behind every entity repository. All reads start from Query, and
 * GetByAsync and FindByAsync add an equality predicate built by Matches from a property selector
 * and a value. Add, update and delete all go through WriteAsync, which first fills foreign keys
 * from loaded references via CopyReferenceKeys. Subclasses reuse Query and the context for their
 * own lookups.
 */
using System.Linq.Expressions;
using Data.Context.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Shared.Common.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Reads are no-tracking with identity resolution, so one loaded graph shares its instances.
/// Writes set the state of the one entity handed in, save and clear the tracker; navigations are
/// never walked, only the keys of loaded references are copied into their foreign keys.
/// </summary>
public class Repository<T>(AppDbContext dbContext) : IRepository<T> where T : BaseEntity
{
    /// <summary>
    /// Exposed to subclasses, which query entity sets directly, as ProductionRunBoxRepository does.
    /// </summary>
    protected readonly AppDbContext _dbContext = dbContext;

    protected IQueryable<T> Query(string[]? includes = null, bool asTracking = false)
    {
        // Only GetAllAsync passes asTracking through; every other read here is no-tracking.
        IQueryable<T> query = asTracking
            ? _dbContext.Set<T>().AsTracking()
            : _dbContext.Set<T>().AsNoTrackingWithIdentityResolution();

        // Includes are navigation paths as strings, such as "Product.UOM"; a null array means no
        // includes.
        foreach (string include in includes ?? [])
        {
            query = query.Include(include);
        }

        return query;
    }

    public virtual async Task<T?> FindByIdAsync(Guid id, string[]? includes = null)
    {
        return await Query(includes).FirstOrDefaultAsync(x => x.Id == id);
    }

    public virtual async Task<List<T>> GetAllAsync(Expression<Func<T, bool>>? predicate = null, string[]? includes = null, bool asTracking = false)
    {
        IQueryable<T> query = Query(includes, asTracking);
        if (predicate is not null)
        {
            query = query.Where(predicate);
        }

        return await query.ToListAsync();
    }

    public virtual async Task<List<T>> GetByAsync<TValue>(Expression<Func<T, TValue>> selector, TValue value, string[]? includes = null)
    {
        return await Query(includes).Where(Matches(selector, value)).ToListAsync();
    }

    public virtual async Task<T?> FindByAsync<TValue>(Expression<Func<T, TValue>> selector, TValue value, string[]? includes = null)
    {
        return await Query(includes).FirstOrDefaultAsync(Matches(selector, value));
    }

    public virtual async Task<T> AddAsync(T entity)
    {
        // A caller-supplied Id is kept; only a null Id gets a fresh Guid, and the same instance is
        // returned with it set.
        entity.Id ??= Guid.NewGuid();
        await WriteAsync(entity, EntityState.Added);
        return entity;
    }

    public virtual async Task<T> UpdateAsync(T entity)
    {
        await WriteAsync(entity, EntityState.Modified);
        return entity;
    }

    public virtual async Task DeleteAsync(T entity)
    {
        await WriteAsync(entity, EntityState.Deleted);
    }

    private async Task WriteAsync(T entity, EntityState state)
    {
        try
        {
            // Setting State attaches only this entity, not its navigations, so foreign keys are
            // copied from loaded references first.
            EntityEntry<T> entry = _dbContext.Entry(entity);
            CopyReferenceKeys(entry);
            entry.State = state;
            await _dbContext.SaveChangesAsync();
        }
        finally
        {
            // Cleared even when SaveChanges throws, so a failed write leaves nothing tracked on
            // the scoped context for the next call.
            _dbContext.ChangeTracker.Clear();
        }
    }

    private static void CopyReferenceKeys(EntityEntry entry)
    {
        foreach (ReferenceEntry reference in entry.References)
        {
            // Only references that hold an entity with an Id and sit on the side carrying the
            // foreign key are copied; e.g. a loaded reference with Id P sets this entity's key
            // property to P, even if it was null.
            if (reference.CurrentValue is BaseEntity { Id: not null } target
                && reference.Metadata is INavigation { IsOnDependent: true } navigation)
            {
                // Only the first property of the foreign key is written, so a composite key gets
                // just its first part.
                entry.Property(navigation.ForeignKey.Properties[0].Name).CurrentValue = target.Id;
            }
        }
    }

    // The value is captured rather than inlined, so it reaches the database as a parameter.
    private static Expression<Func<T, bool>> Matches<TValue>(Expression<Func<T, TValue>> selector, TValue value)
    {
        // e.g. GetByAsync(x => x.DocumentId, id) becomes x => x.DocumentId == id, with id read
        // from a closure field.
        Expression<Func<TValue>> captured = () => value;
        return Expression.Lambda<Func<T, bool>>(Expression.Equal(selector.Body, captured.Body), selector.Parameters);
    }
}
