namespace Shared.Common.Entities;

/// <summary>
/// A packaging of a product: Quantity product units in one packaging unit (UOM), with the
/// packing materials it takes.
/// </summary>
public class ProductPackaging : BaseEntity
{
    public Guid? ProductId { get; set; }
    public string? GTIN { get; set; }
    public decimal Quantity { get; set; } = 1;
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
    public List<ProductPackagingLine> ProductPackagingLines { get; set; } = new();
}
