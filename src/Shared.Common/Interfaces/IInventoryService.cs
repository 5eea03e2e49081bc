/*
 * Reads stock: the StockLevels matching an InventoryFilter, optionally limited to non-expired or
 * non-zero quantities, and the matching StockMovement history.
 */
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.ValueObjects;

namespace Shared.Common.Interfaces;

public interface IInventoryService
{
    Task<List<StockLevel>> GetStockLevelsAsync(InventoryFilter filter, bool enforceNonExpired = false, bool enforceNonZeroQuantity = false);

    Task<List<StockMovement>> GetStockHistoryAsync(InventoryFilter filter);
}
