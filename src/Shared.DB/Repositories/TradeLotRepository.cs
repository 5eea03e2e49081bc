/*
 * TradeLot repository: the generic Repository behavior behind ITradeLotRepository, with nothing
 * added.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class TradeLotRepository(AppDbContext dbContext) : Repository<TradeLot>(dbContext), ITradeLotRepository
{
}
