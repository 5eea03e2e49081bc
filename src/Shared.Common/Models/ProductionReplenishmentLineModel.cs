/*
 * One stock level line of a replenishment, linked back to its parent model.
 */
using Shared.Common.ValueObjects;

namespace Shared.Common.Models;

public class ProductionReplenishmentLineModel
{
    public ProductionReplenishmentModel Parent { get; set; } = null!;
    public StockLevel StockLevel { get; set; } = null!;
}
