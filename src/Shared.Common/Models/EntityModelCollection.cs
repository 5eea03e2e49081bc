using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Shared.Common.Models;

/// <summary>
/// Models of an entity's child list; every add and remove is mirrored into that list.
/// </summary>
public class EntityModelCollection<TModel, TEntity> : ObservableCollection<TModel> where TModel : IEntityModel<TEntity>
{
    public EntityModelCollection(List<TEntity> entities, Func<TEntity, TModel> wrap) : base(entities.Select(wrap).ToList())
    {
        CollectionChanged += (_, e) => Mirror(entities, e);
    }

    private static void Mirror(List<TEntity> entities, NotifyCollectionChangedEventArgs e)
    {
        foreach (TModel model in e.OldItems?.Cast<TModel>() ?? [])
        {
            entities.Remove(model.GetEntity());
        }

        foreach (TModel model in e.NewItems?.Cast<TModel>() ?? [])
        {
            entities.Add(model.GetEntity());
        }
    }
}
