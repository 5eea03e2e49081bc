/*
 * ProductionBatch repository: generic Repository behavior exposed through
 * IProductionBatchRepository, with nothing added or overridden.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class ProductionBatchRepository(AppDbContext dbContext) : Repository<ProductionBatch>(dbContext), IProductionBatchRepository
{
}
