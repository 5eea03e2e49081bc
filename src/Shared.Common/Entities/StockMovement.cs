using Shared.Common.Enums;

namespace Shared.Common.Entities;

/// <summary>
/// One side of a stock move written for a document allocation: Quantity, in the product main
/// unit, goes in to or out of Location, with CounterpartLocation on the other side.
/// </summary>
public class StockMovement : BaseEntity
{
    public Guid? DocumentId { get; set; }
    public DateTime Date { get; set; }
    public StockMovementDirection Direction { get; set; }
    public Guid? LocationId { get; set; }
    public Location? Location { get; set; }
    public Guid? CounterpartLocationId { get; set; }
    public Location? CounterpartLocation { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? LotId { get; set; }
    public Lot? Lot { get; set; }
    public Guid? HandlingUnitId { get; set; }
    public HandlingUnit? HandlingUnit { get; set; }
    public decimal Quantity { get; set; }
}
