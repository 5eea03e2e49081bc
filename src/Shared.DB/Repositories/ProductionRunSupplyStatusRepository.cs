/*
 * ProductionRunSupplyStatus repository: generic Repository behavior exposed through
 * IProductionRunSupplyStatusRepository, with nothing added or overridden.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class ProductionRunSupplyStatusRepository(AppDbContext dbContext) : Repository<ProductionRunSupplyStatus>(dbContext), IProductionRunSupplyStatusRepository
{
}
