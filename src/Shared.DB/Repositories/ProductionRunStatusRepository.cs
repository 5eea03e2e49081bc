/*
 * ProductionRunStatus repository: the generic Repository behavior behind
 * IProductionRunStatusRepository, with nothing added or overridden.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class ProductionRunStatusRepository(AppDbContext dbContext) : Repository<ProductionRunStatus>(dbContext), IProductionRunStatusRepository
{
}
