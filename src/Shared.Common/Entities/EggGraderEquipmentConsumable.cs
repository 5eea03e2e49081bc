/*
 * A product, with its unit, that a piece of grader equipment consumes.
 */
namespace Shared.Common.Entities;

public class EggGraderEquipmentConsumable : BaseEntity
{
    public Guid? EggGraderEquipmentId { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
}
