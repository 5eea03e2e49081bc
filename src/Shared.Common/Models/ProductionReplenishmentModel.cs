using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>
/// A product the run needs, or holds at its origin without needing it (IsRequired false), with
/// its stock at the run's origin and the supplies that need it.
/// </summary>
public class ProductionReplenishmentModel
{
    public Product Product { get; set; } = null!;
    public bool IsRequired { get; set; }
    public List<ProductionReplenishmentLineModel> Lines { get; set; } = new();
    public HashSet<Guid> ProductionRunSupplyIds { get; set; } = new();
}
