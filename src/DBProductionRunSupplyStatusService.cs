/*
 * Provides ProductionRunSupplyStatus entity handling through DBBaseEntityService; its constructor
 * only forwards the database context, its repository and the entity event store.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

public class DBProductionRunSupplyStatusService : DBBaseEntityService<ProductionRunSupplyStatus>, IProductionRunSupplyStatusService
{
    public DBProductionRunSupplyStatusService(AppDbContext dbContext, IProductionRunSupplyStatusRepository productionRunSupplyStatusRepository, IEntityEventStore entityEventStore) : base(dbContext, productionRunSupplyStatusRepository, entityEventStore)
    {
    }
}
