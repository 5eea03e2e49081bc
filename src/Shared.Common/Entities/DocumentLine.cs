/*
 * A document line with a line type, product, packaging, BOM and unit, plus ordered and actual
 * quantities. Both conversion terms default to 1, so a new line treats its unit as the main unit
 * until they are set. Its allocations are deleted with it by the cascade configured in
 * AppDbContext.
 */
using Shared.Common.Enums;

namespace Shared.Common.Entities;

/// <summary>
/// A document line; UOMToMainNumerator / UOMToMainDenominator converts its unit to the product
/// main unit.
/// </summary>
public class DocumentLine : BaseEntity
{
    public Guid? DocumentId { get; set; }
    public DocumentLineType DocumentLineType { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? ProductPackagingId { get; set; }
    public ProductPackaging? ProductPackaging { get; set; }
    public Guid? BOMId { get; set; }
    public BOM? BOM { get; set; }
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
    public long UOMToMainNumerator { get; set; } = 1;
    public long UOMToMainDenominator { get; set; } = 1;
    public decimal OrderedQuantity { get; set; }
    public decimal Quantity { get; set; }
    public List<DocumentLineAllocation>? DocumentLineAllocations { get; set; } = new();
}
