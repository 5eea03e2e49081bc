/*
 * Wraps a grader zone, exposing its partition and its lanes.
 */
using Shared.Common.Entities;

namespace Shared.Common.Models;

public class EggGraderZoneModel(EggGraderZone entity) : IEntityModel<EggGraderZone>
{
    private readonly EggGraderZone _entity = entity;

    /// <summary>
    /// Throws if the zone entity has no Id, because the value is forced.
    /// </summary>
    public Guid Id => _entity.Id!.Value;
    public int Partition => _entity.Partition;
    public List<int> Lanes => _entity.Lanes;

    public EggGraderZone GetEntity() => _entity;
}
