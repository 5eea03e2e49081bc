/*
 * Serves ProductionState entities through DBBaseEntityService, passing the database context, state
 * repository and event store to the base.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

public class DBProductionStateService : DBBaseEntityService<ProductionState>, IProductionStateService
{
    public DBProductionStateService(AppDbContext dbContext, IProductionStateRepository productionStateRepository, IEntityEventStore entityEventStore) : base(dbContext, productionStateRepository, entityEventStore)
    {
    }
}
