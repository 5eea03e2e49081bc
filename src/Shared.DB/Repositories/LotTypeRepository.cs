/*
 * LotType repository: generic Repository behavior exposed through ILotTypeRepository, with nothing
 * added.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class LotTypeRepository(AppDbContext dbContext) : Repository<LotType>(dbContext), ILotTypeRepository
{
}
