using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

public class DBLocationService : DBBaseEntityService<Location>, ILocationService
{
    public DBLocationService(AppDbContext dbContext, ILocationRepository locationRepository, IEntityEventStore entityEventStore) : base(dbContext, locationRepository, entityEventStore)
    {
    }

    /// <summary>
    /// The virtual locations of an egg grader: one a track, numbered by EggGraderTrackNum.
    /// </summary>
    public async Task<List<Location>> GetVirtualForEggGraderAsync(Guid eggGraderId)
    {
        return await _repository.GetAllAsync(x => x.IsVirtual && x.EggGraderId == eggGraderId);
    }
}
