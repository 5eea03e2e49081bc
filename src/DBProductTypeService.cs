/*
 * Exposes ProductType through DBBaseEntityService by passing the database context, its repository
 * and the entity event store to the base constructor.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

public class DBProductTypeService : DBBaseEntityService<ProductType>, IProductTypeService
{
    public DBProductTypeService(AppDbContext dbContext, IProductTypeRepository productTypeRepository, IEntityEventStore entityEventStore) : base(dbContext, productTypeRepository, entityEventStore)
    {
    }
}
