/*
 * Shared helpers for production batch documents: an include list that loads a document with its
 * lines, allocations and their units, and two get-or-create helpers. Each helper finds a line by
 * type and product (and packaging, for finished products) or adds a new one with zero quantity. A
 * new line's unit is picked from the line model's UomOptions, so the units of the product and
 * packaging passed in must be loaded.
 */
using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.Models;

namespace Shared.Common.Util;

public static class DocumentUtil
{
    /// <summary>
    /// A production batch (LP) document with its lines and allocations.
    /// </summary>
    public static readonly string[] DocumentLPIncludes =
    [
        "Series",
        "DocumentType",
        "DocumentStatus",
        "OriginLocation",
        "DestinationLocation",
        "DocumentLines.Product.UOM",
        "DocumentLines.Product.ProductPackagings.UOM",
        "DocumentLines.ProductPackaging.UOM",
        "DocumentLines.UOM",
        "DocumentLines.DocumentLineAllocations.Product.UOM",
        "DocumentLines.DocumentLineAllocations.Product.ProductPackagings.UOM",
        "DocumentLines.DocumentLineAllocations.ProductPackaging.UOM",
        "DocumentLines.DocumentLineAllocations.UOM",
        "DocumentLines.DocumentLineAllocations.Lot",
        "DocumentLines.DocumentLineAllocations.OutputLot",
        "DocumentLines.DocumentLineAllocations.ProductionBatch",
        "DocumentLines.DocumentLineAllocations.EggSize",
        "DocumentLines.DocumentLineAllocations.OriginLocation",
        "DocumentLines.DocumentLineAllocations.DestinationLocation",
        "DocumentLines.DocumentLineAllocations.OriginHandlingUnit",
    ];

    /// <summary>
    /// The document's component line of a product, in the product's unit; a new one is ordered
    /// allocationQuantity.
    /// </summary>
    public static DocumentLineModel GetOrCreateComponentLine(DocumentModel document, Product product, decimal allocationQuantity)
    {
        // Matching uses type and product only, so there is one component line per product; a later
        // call reuses it and leaves its OrderedQuantity unchanged.
        DocumentLineModel? componentLine = document.DocumentLines.FirstOrDefault(x =>
            x.DocumentLineType == DocumentLineType.ComponentSupply && x.ProductId == product.Id);

        if (componentLine is null)
        {
            componentLine = new DocumentLineModel(new DocumentLine
            {
                DocumentId = document.Id,
                DocumentLineType = DocumentLineType.ComponentSupply,
                Product = product,
                ProductId = product.Id,
                OrderedQuantity = allocationQuantity,
                Quantity = 0
            });
            // product.UOM must be set, and First throws when the line's options hold none in that
            // unit.
            componentLine.SelectedUomOption = componentLine.UomOptions.First(x => x.Uom.Id == product.UOM!.Id);
            // Adding the line to the model's collection lets the next lookup in this document find
            // it.
            document.DocumentLines.Add(componentLine);
        }

        return componentLine;
    }

    /// <summary>
    /// The document's finished-product line of a product in a packaging, counted in packaging
    /// units (the product's unit when there is no packaging), made by the given BOM.
    /// </summary>
    public static DocumentLineModel GetOrCreateFinishedProductLine(DocumentModel document, Product product, BOM? productBom, ProductPackaging? productPackaging)
    {
        // Packaging ids compare with null-aware equality, so a product gets one line per packaging
        // plus one with no packaging.
        DocumentLineModel? finishedProductLine = document.DocumentLines.FirstOrDefault(x =>
            x.DocumentLineType == DocumentLineType.ProductionBatchConsumptionDocumentLine
            && x.ProductId == product.Id
            && x.ProductPackaging?.Id == productPackaging?.Id);

        if (finishedProductLine is null)
        {
            // The BOM is set only here, so a reused line keeps its first BOM even when a different
            // productBom is passed.
            finishedProductLine = new DocumentLineModel(new DocumentLine
            {
                DocumentId = document.Id,
                DocumentLineType = DocumentLineType.ProductionBatchConsumptionDocumentLine,
                Product = product,
                ProductId = product.Id,
                ProductPackaging = productPackaging,
                ProductPackagingId = productPackaging?.Id,
                BOM = productBom,
                BOMId = productBom?.Id,
                Quantity = 0
            });
            // The packaging's unit wins; a packaging without a UOM, or no packaging, falls back to
            // the product's unit.
            Guid? uomId = productPackaging?.UOM?.Id ?? product.UOM!.Id;
            finishedProductLine.SelectedUomOption = finishedProductLine.UomOptions.First(x => x.Uom.Id == uomId);
            document.DocumentLines.Add(finishedProductLine);
        }

        return finishedProductLine;
    }
}
