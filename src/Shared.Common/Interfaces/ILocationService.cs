/*
 * Location service that also lists the virtual locations of an egg grader.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface ILocationService : IEntityService<Location>
{
    Task<List<Location>> GetVirtualForEggGraderAsync(Guid eggGraderId);
}
