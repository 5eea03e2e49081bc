/*
 * Wraps an EggGrader, building the zone models once in the constructor; equipment is read straight
 * from the entity.
 */
using Shared.Common.Entities;

namespace Shared.Common.Models;

public class EggGraderModel : IEntityModel<EggGrader>
{
    private readonly EggGrader _entity;

    public EggGraderModel(EggGrader entity)
    {
        _entity = entity;
        // A snapshot: zones added to the entity later are not wrapped.
        Zones = entity.Zones.Select(x => new EggGraderZoneModel(x)).ToList();
    }

    public Guid? Id => _entity.Id;
    public List<EggGraderZoneModel> Zones { get; }
    public List<EggGraderEquipment> EggGraderEquipments => _entity.EggGraderEquipments;

    public EggGrader GetEntity() => _entity;
}
