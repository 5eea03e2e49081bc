/*
 * Generic entity service that subclasses bind to one entity type and its repository. Finds and
 * lists are passed straight to the repository. A save chooses add or update by whether the entity
 * has an Id, then raises a created or updated event on the event store with the saved Id. The
 * context is not used here and is kept for subclasses that query it directly.
 */
using System.Linq.Expressions;
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.DB.Interfaces;
using Shared.Events.Events;
using Shared.Events.Interfaces;

namespace Shared.DB.Helper;

/// <summary>
/// Find, list, save and delete of one entity type through its repository; a save raises
/// EntityCreatedEvent for a new entity and EntityUpdatedEvent otherwise.
/// </summary>
public abstract class DBBaseEntityService<T> : IEntityService<T> where T : BaseEntity
{
    /// <summary>
    /// Shared with subclasses; DBDocumentService uses it for bulk deletes outside the repositories.
    /// </summary>
    protected readonly AppDbContext _dbContext;
    protected readonly IRepository<T> _repository;
    protected readonly IEntityEventStore _entityEventStore;

    protected DBBaseEntityService(AppDbContext dbContext, IRepository<T> repository, IEntityEventStore entityEventStore)
    {
        _dbContext = dbContext;
        _repository = repository;
        _entityEventStore = entityEventStore;
    }

    public virtual async Task<T?> FindByIdAsync(Guid id, params string[]? includes)
    {
        return await _repository.FindByIdAsync(id, includes);
    }

    public virtual async Task<List<T>> GetAllAsync(Expression<Func<T, bool>>? predicate = null, bool asTracking = false, string[]? includes = null)
    {
        // The repository takes includes before asTracking, so the arguments are reordered here.
        return await _repository.GetAllAsync(predicate, includes, asTracking);
    }

    public virtual async Task<Guid> SaveAsync(T entity)
    {
        // A null Id means new; the generic Repository.AddAsync assigns a Guid before writing, so
        // saved.Id holds a value on both paths.
        bool isNew = entity.Id == null;
        T saved = isNew ? await _repository.AddAsync(entity) : await _repository.UpdateAsync(entity);
        Guid id = saved.Id!.Value;

        // The event is raised only after the repository write returned; if the write throws, no
        // event goes out.
        if (isNew)
        {
            await _entityEventStore.Raise(new EntityCreatedEvent<T, Guid>(id));
        }
        else
        {
            await _entityEventStore.Raise(new EntityUpdatedEvent<T, Guid>(id));
        }

        return id;
    }

    public virtual async Task DeleteAsync(Guid id)
    {
        // A missing id throws instead of doing nothing, and deletes raise no event.
        T entity = await _repository.FindByIdAsync(id)
            ?? throw new KeyNotFoundException($"{typeof(T).Name} {id} not found.");
        await _repository.DeleteAsync(entity);
    }
}
