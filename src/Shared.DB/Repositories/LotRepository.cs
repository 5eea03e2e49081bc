/*
 * Lot repository: the generic Repository behavior behind ILotRepository, unchanged.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class LotRepository(AppDbContext dbContext) : Repository<Lot>(dbContext), ILotRepository
{
}
