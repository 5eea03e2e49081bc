namespace Shared.Common.Entities;

/// <summary>
/// Links a run product to a production batch it produced in, with the boxes of that batch.
/// </summary>
public class ProductionRunProductBatch : BaseEntity
{
    public Guid? ProductionRunProductId { get; set; }
    public Guid? ProductionBatchId { get; set; }
    public ProductionBatch? ProductionBatch { get; set; }
    public decimal Quantity { get; set; }
    public decimal ReportedQuantity { get; set; }
    public List<ProductionRunBox>? ProductionRunBoxes { get; set; } = new();
}
