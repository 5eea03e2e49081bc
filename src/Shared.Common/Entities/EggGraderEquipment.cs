/*
 * Equipment on one grader track, with the consumable products it uses.
 */
namespace Shared.Common.Entities;

public class EggGraderEquipment : BaseEntity
{
    public Guid? EggGraderId { get; set; }
    public int EggGraderTrack { get; set; }
    public List<EggGraderEquipmentConsumable> EggGraderEquipmentConsumables { get; set; } = new();
}
