using Shared.Common.Entities;

namespace Shared.Common.ValueObjects;

/// <summary>
/// The quantity, in the product main unit, of a product, lot and handling unit in a location.
/// </summary>
public class StockLevel
{
    public Product Product { get; set; } = null!;
    public Lot? Lot { get; set; }
    public HandlingUnit? HandlingUnit { get; set; }
    public Location Location { get; set; } = null!;
    public decimal Quantity { get; set; }
}
