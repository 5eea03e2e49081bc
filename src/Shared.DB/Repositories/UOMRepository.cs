/*
 * UOM repository: generic Repository behavior behind IUOMRepository, with nothing added.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class UOMRepository(AppDbContext dbContext) : Repository<UOM>(dbContext), IUOMRepository
{
}
