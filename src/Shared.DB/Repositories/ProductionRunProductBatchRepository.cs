/*
 * ProductionRunProductBatch repository: the generic Repository behavior behind
 * IProductionRunProductBatchRepository, with nothing added or overridden.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class ProductionRunProductBatchRepository(AppDbContext dbContext) : Repository<ProductionRunProductBatch>(dbContext), IProductionRunProductBatchRepository
{
}
