/*
 * Location repository: generic Repository behavior behind ILocationRepository, with nothing added.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class LocationRepository(AppDbContext dbContext) : Repository<Location>(dbContext), ILocationRepository
{
}
