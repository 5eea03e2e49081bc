namespace Shared.Common.Entities;

/// <summary>
/// Bill of materials of a finished product: fresh eggs and materials per product unit.
/// </summary>
public class BOM : BaseEntity
{
    public Guid? ProductId { get; set; }
    public int FreshEggQuantity { get; set; }
    public List<BOMLine> Lines { get; set; } = new();
}
