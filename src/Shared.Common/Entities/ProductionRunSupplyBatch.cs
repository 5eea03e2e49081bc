/*
 * Links a run supply to one production batch, with a confirmation flag and the cracked and dirty
 * quantities recorded for it.
 */
namespace Shared.Common.Entities;

public class ProductionRunSupplyBatch : BaseEntity
{
    public Guid? ProductionRunSupplyId { get; set; }
    public Guid? ProductionBatchId { get; set; }
    public ProductionBatch? ProductionBatch { get; set; }
    public bool IsConfirmed { get; set; }
    public decimal CrackedQuantity { get; set; }
    public decimal DirtyQuantity { get; set; }
}
