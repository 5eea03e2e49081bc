/*
 * ProductionRunProduct repository: generic Repository behavior exposed through
 * IProductionRunProductRepository, with nothing added or overridden.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class ProductionRunProductRepository(AppDbContext dbContext) : Repository<ProductionRunProduct>(dbContext), IProductionRunProductRepository
{
}
