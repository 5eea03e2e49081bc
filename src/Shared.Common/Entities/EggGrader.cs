/*
 * An egg grading machine with its zones and equipment; terminals and runs point to it by id.
 */
namespace Shared.Common.Entities;

public class EggGrader : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
    public List<EggGraderZone> Zones { get; set; } = new();
    public List<EggGraderEquipment> EggGraderEquipments { get; set; } = new();
}
