/*
 * ProductionRunSupplyBatch repository: generic Repository behavior exposed through
 * IProductionRunSupplyBatchRepository, with nothing added or overridden.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class ProductionRunSupplyBatchRepository(AppDbContext dbContext) : Repository<ProductionRunSupplyBatch>(dbContext), IProductionRunSupplyBatchRepository
{
}
