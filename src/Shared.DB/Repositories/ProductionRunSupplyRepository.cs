/*
 * ProductionRunSupply repository: the generic Repository behavior behind
 * IProductionRunSupplyRepository, with nothing added or overridden.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class ProductionRunSupplyRepository(AppDbContext dbContext) : Repository<ProductionRunSupply>(dbContext), IProductionRunSupplyRepository
{
}
