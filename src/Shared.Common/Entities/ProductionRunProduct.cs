/*
 * A product set up on a run, with its product, BOM, current and next packaging, production order
 * document, state, grader lanes, and planned and reported quantities. Its per-batch links hold the
 * boxes and are deleted with it, and the product itself is deleted with its run.
 */
namespace Shared.Common.Entities;

public class ProductionRunProduct : BaseEntity
{
    public Guid? ProductionRunId { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? BOMId { get; set; }
    public BOM? BOM { get; set; }
    public Guid? ProductPackagingId { get; set; }
    public ProductPackaging? ProductPackaging { get; set; }
    public Guid? NextProductPackagingId { get; set; }
    public ProductPackaging? NextProductPackaging { get; set; }
    public Guid? ProductionOrderDocumentId { get; set; }
    public Document? ProductionOrderDocument { get; set; }
    public Guid? ProductionStateId { get; set; }
    public ProductionState? ProductionState { get; set; }
    public List<int> Lanes { get; set; } = new();
    public DateTime? StartDate { get; set; }
    public decimal Quantity { get; set; }
    public decimal ReportedQuantity { get; set; }
    public List<ProductionRunProductBatch>? ProductionRunProductBatches { get; set; } = new();
}
