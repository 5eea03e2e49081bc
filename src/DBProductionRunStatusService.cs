/*
 * Provides ProductionRunStatus entity handling through DBBaseEntityService, with the constructor
 * only forwarding the database context, status repository and event store.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

public class DBProductionRunStatusService : DBBaseEntityService<ProductionRunStatus>, IProductionRunStatusService
{
    public DBProductionRunStatusService(AppDbContext dbContext, IProductionRunStatusRepository productionRunStatusRepository, IEntityEventStore entityEventStore) : base(dbContext, productionRunStatusRepository, entityEventStore)
    {
    }
}
