namespace Shared.Common.ValueObjects;

/// <summary>
/// Points at one stock level: a product, lot and handling unit in a location.
/// </summary>
public class StockLevelReference
{
    public Guid ProductId { get; set; }
    public Guid? LotId { get; set; }
    public Guid? HandlingUnitId { get; set; }
    public Guid LocationId { get; set; }
}
