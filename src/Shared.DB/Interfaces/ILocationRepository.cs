/*
 * Repository contract for Location, with only the generic IRepository members.
 */
using Shared.Common.Entities;

namespace Shared.DB.Interfaces;

public interface ILocationRepository : IRepository<Location>
{
}
