/*
 * GetStockHistoryAsync builds one predicate from the filter, loads the matching movements with
 * product, lot, handling unit and location, and orders them by date in memory. GetStockLevelsAsync
 * groups that history per product, lot, location and handling unit and nets the in quantities
 * against the out quantities. Nothing here writes; levels change only when documents rewrite their
 * movements.
 */
using Data.Context.DbContexts;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.ValueObjects;

namespace Shared.DB.Services;

/// <summary>
/// Stock read from the stock movements that documents write. Quantities are summed in memory,
/// as SQLite cannot sum decimals.
/// </summary>
public class DBInventoryService(AppDbContext dbContext) : IInventoryService
{
    /// <summary>
    /// Loaded with every movement; each level takes its Product, Lot, HandlingUnit and Location
    /// from the first movement of its group.
    /// </summary>
    private static readonly string[] Includes = ["Product.UOM", "Product.ProductType", "Lot", "HandlingUnit", "Location", "CounterpartLocation"];

    private readonly AppDbContext _dbContext = dbContext;

    /// <summary>
    /// The stock per product, lot, location and handling unit; optionally only unexpired lots
    /// and non-zero quantities.
    /// </summary>
    public async Task<List<StockLevel>> GetStockLevelsAsync(InventoryFilter filter, bool enforceNonExpired = false, bool enforceNonZeroQuantity = false)
    {
        List<StockMovement> stockMovements = await GetStockHistoryAsync(filter);
        // Local date of the server clock; a lot whose best-before date is today still counts as
        // unexpired.
        DateTime today = DateTime.Today;

        // In adds and out subtracts: in 10, out 4 and in 2 at one location give 8. Under a
        // location filter only one side of a transfer pair is loaded, so that side alone counts.
        return stockMovements
            .GroupBy(x => (x.ProductId, x.LotId, x.LocationId, x.HandlingUnitId))
            .Select(group => new StockLevel
            {
                Product = group.First().Product!,
                Lot = group.First().Lot,
                HandlingUnit = group.First().HandlingUnit,
                Location = group.First().Location!,
                Quantity = group.Sum(x => x.Direction == StockMovementDirection.in_ ? x.Quantity : -x.Quantity)
            })
            .Where(x => !enforceNonZeroQuantity || x.Quantity != 0)
            .Where(x => !enforceNonExpired || x.Lot?.BestBeforeDate is null || x.Lot.BestBeforeDate >= today)
            .ToList();
    }

    /// <summary>
    /// The stock movements that match the filter, oldest first.
    /// </summary>
    public async Task<List<StockMovement>> GetStockHistoryAsync(InventoryFilter filter)
    {
        // Starts as true, so an empty filter matches every movement; each criterion that is set
        // narrows the predicate with And.
        ExpressionStarter<StockMovement> where = PredicateBuilder.New<StockMovement>(true);
        if (!filter.IncludeVirtual)
        {
            where = where.And(x => !x.Location!.IsVirtual);
        }

        // An empty list counts as no filter rather than matching nothing; the same holds for
        // location ids.
        if (filter.ProductIds is { Count: > 0 } productIds)
        {
            where = where.And(x => x.ProductId != null && productIds.Contains(x.ProductId.Value));
        }

        if (filter.LocationIds is { Count: > 0 } locationIds)
        {
            where = where.And(x => x.LocationId != null && locationIds.Contains(x.LocationId.Value));
        }

        if (filter.HandlingUnitId is Guid handlingUnitId)
        {
            where = where.And(x => x.HandlingUnitId == handlingUnitId);
        }

        if (filter.LotId is Guid lotId)
        {
            where = where.And(x => x.LotId == lotId);
        }

        // Identity resolution lets movements of one product share a single Product instance, so
        // the group's first movement carries the same objects as the rest.
        IQueryable<StockMovement> query = _dbContext.StockMovements.AsNoTrackingWithIdentityResolution();
        foreach (string include in Includes)
        {
            query = query.Include(include);
        }

        List<StockMovement> stockMovements = await query.Where(where).ToListAsync();
        // Sorted after loading, not in SQL; OrderBy is stable, so movements with equal dates keep
        // the order they were loaded in.
        return stockMovements.OrderBy(x => x.Date).ToList();
    }
}
