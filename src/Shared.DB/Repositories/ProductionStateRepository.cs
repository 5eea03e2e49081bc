/*
 * ProductionState repository: the generic Repository behavior behind IProductionStateRepository,
 * with nothing added or overridden.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class ProductionStateRepository(AppDbContext dbContext) : Repository<ProductionState>(dbContext), IProductionStateRepository
{
}
