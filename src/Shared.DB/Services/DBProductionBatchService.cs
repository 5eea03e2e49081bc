using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

/// <summary>
/// Entity service for ProductionBatch; all behavior comes from DBBaseEntityService with this repository.
/// </summary>
public class DBProductionBatchService : DBBaseEntityService<ProductionBatch>, IProductionBatchService
{
    public DBProductionBatchService(AppDbContext dbContext, IProductionBatchRepository productionBatchRepository, IEntityEventStore entityEventStore) : base(dbContext, productionBatchRepository, entityEventStore)
    {
    }
}
