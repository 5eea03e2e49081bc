/*
 * Builds a confirmed MS document that moves stock from one stock level's location to a
 * destination; nothing here saves it. The reference overload reloads the stock level through the
 * inventory service and checks the quantity against it. It then loads the destination, the MS type
 * and the confirmed status, and builds one movement line with one allocation that carries the lot,
 * handling unit and both locations. The stock-level overload turns a stock level into a reference
 * and moves its full quantity through the first.
 */
using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.ValueObjects;

namespace Shared.Common.Services;

/// <summary>
/// Builds stock movement (MS) documents: one line and one allocation moving stock from its
/// location to a destination.
/// </summary>
public class StockMovementHelperService(
    IInventoryService inventoryService,
    ILocationService locationService,
    IDocumentTypeService documentTypeService,
    IDocumentStatusService documentStatusService)
{
    private readonly IInventoryService _inventoryService = inventoryService;
    private readonly ILocationService _locationService = locationService;
    private readonly IDocumentTypeService _documentTypeService = documentTypeService;
    private readonly IDocumentStatusService _documentStatusService = documentStatusService;

    /// <summary>
    /// Moves quantity of the referenced stock level to the destination. The stock level is
    /// looked up among virtual locations too when sourceIsVirtual.
    /// </summary>
    public async Task<Document> CreateMSDocumentAsync(Series series, StockLevelReference stockLevelReference, decimal quantity, Guid destinationLocationId, bool sourceIsVirtual)
    {
        // Virtual locations are searched only when sourceIsVirtual, so stock at a virtual location
        // is found only with that flag set.
        List<StockLevel> stockLevels = await _inventoryService.GetStockLevelsAsync(new InventoryFilter
        {
            ProductIds = [stockLevelReference.ProductId],
            LocationIds = [stockLevelReference.LocationId],
            LotId = stockLevelReference.LotId,
            HandlingUnitId = stockLevelReference.HandlingUnitId,
            IncludeVirtual = sourceIsVirtual
        });
        // Results are matched again on exact lot and handling unit, null included: a reference
        // with no lot picks only a stock level with no lot. No match throws.
        StockLevel stockLevel = stockLevels.FirstOrDefault(x => x.Lot?.Id == stockLevelReference.LotId && x.HandlingUnit?.Id == stockLevelReference.HandlingUnitId)
            ?? throw new Exception("Nivel de stock não encontrado");

        // Moving all of it is allowed: 10 of 10 passes, while 11 of 10 throws.
        if (quantity > stockLevel.Quantity)
        {
            throw new Exception("Quantidade superior à disponível no nível de stock");
        }

        Location destinationLocation = await _locationService.FindByIdAsync(destinationLocationId)
            ?? throw new Exception("Local de destino não encontrado");
        // First throws when no type has the code "MS", and likewise below when no status is
        // "confirmed"; each call loads every type or status.
        DocumentType documentType = (await _documentTypeService.GetAllAsync()).First(x => x.Code == "MS");
        DocumentStatus documentStatus = (await _documentStatusService.GetAllAsync()).First(x => x.Code == "confirmed");

        // Line and allocation are both in the product main unit, the unit stock levels are counted
        // in. Ordered and actual quantity are equal, so the line starts complete.
        DocumentLine documentLine = new()
        {
            DocumentLineType = DocumentLineType.Movement,
            Product = stockLevel.Product,
            ProductId = stockLevel.Product.Id,
            UOM = stockLevel.Product.UOM,
            UOMId = stockLevel.Product.UOMId,
            OrderedQuantity = quantity,
            Quantity = quantity,
            DocumentLineAllocations =
            [
                new DocumentLineAllocation
                {
                    Product = stockLevel.Product,
                    ProductId = stockLevel.Product.Id,
                    UOM = stockLevel.Product.UOM,
                    UOMId = stockLevel.Product.UOMId,
                    Quantity = quantity,
                    Lot = stockLevel.Lot,
                    LotId = stockLevel.Lot?.Id,
                    OriginHandlingUnit = stockLevel.HandlingUnit,
                    OriginHandlingUnitId = stockLevel.HandlingUnit?.Id,
                    OriginLocation = stockLevel.Location,
                    OriginLocationId = stockLevel.Location.Id,
                    DestinationLocation = destinationLocation,
                    DestinationLocationId = destinationLocation.Id
                }
            ]
        };

        // The date is local time, and the origin is the reloaded stock level's location, which the
        // filter pinned to the reference's location.
        return new Document
        {
            Date = DateTime.Now,
            Series = series,
            DocumentType = documentType,
            DocumentStatus = documentStatus,
            OriginLocation = stockLevel.Location,
            DestinationLocation = destinationLocation,
            DocumentLines = [documentLine]
        };
    }

    /// <summary>
    /// Moves the whole stock level to the destination.
    /// </summary>
    public async Task<Document> CreateMSDocumentAsync(Series series, StockLevel stockLevel, Location destinationLocation, bool sourceIsVirtual)
    {
        // The product and location ids must be set, or .Value throws.
        StockLevelReference stockLevelReference = new()
        {
            ProductId = stockLevel.Product.Id!.Value,
            LotId = stockLevel.Lot?.Id,
            HandlingUnitId = stockLevel.HandlingUnit?.Id,
            LocationId = stockLevel.Location.Id!.Value
        };

        // The quantity check runs against the freshly loaded stock level, so if that stock dropped
        // since stockLevel was read, this throws.
        return await CreateMSDocumentAsync(series, stockLevelReference, stockLevel.Quantity, destinationLocation.Id!.Value, sourceIsVirtual);
    }
}
