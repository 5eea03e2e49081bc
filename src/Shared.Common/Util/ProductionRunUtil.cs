/*
 * Include paths for a production run's whole graph: the grader's zones and consumables, the run's
 * locations and status, its batches, its products with BOM and packaging lines down to each
 * product's unit and type, and its supplies with status, site, system, lot and batch links. The
 * models read these navigations and treat null as missing. Without
 * ProductionRunProducts.ProductionState, for example, every product counts as active and none as
 * finished, and without the BOM and packaging lines' product types no packing material is found.
 */
namespace Shared.Common.Util;

public static class ProductionRunUtil
{
    /// <summary>
    /// The run graph every job of the production run service reads.
    /// </summary>
    public static readonly string[] Includes =
    [
        "EggGrader.Zones",
        "EggGrader.EggGraderEquipments.EggGraderEquipmentConsumables.Product.UOM",
        "EggGrader.EggGraderEquipments.EggGraderEquipmentConsumables.Product.ProductType",
        "EggGrader.EggGraderEquipments.EggGraderEquipmentConsumables.UOM",
        "OriginLocation",
        "DestinationLocation",
        "PackingCenterLocation",
        "ProductionRunStatus",
        "ProductionBatches.EggProductionSystem",
        "ProductionBatches.PackingCenterLocation",
        "ProductionRunProducts.Product.UOM",
        "ProductionRunProducts.Product.ProductType",
        "ProductionRunProducts.Product.ProductPackagings.UOM",
        "ProductionRunProducts.BOM.Lines.Product.UOM",
        "ProductionRunProducts.BOM.Lines.Product.ProductType",
        "ProductionRunProducts.ProductPackaging.UOM",
        "ProductionRunProducts.ProductPackaging.ProductPackagingLines.Product.UOM",
        "ProductionRunProducts.ProductPackaging.ProductPackagingLines.Product.ProductType",
        "ProductionRunProducts.NextProductPackaging",
        "ProductionRunProducts.ProductionState",
        "ProductionRunProducts.ProductionRunProductBatches.ProductionRunBoxes",
        "ProductionRunSupplies.ProductionRunSupplyStatus",
        "ProductionRunSupplies.EggProducerSite",
        "ProductionRunSupplies.EggProductionSystem",
        "ProductionRunSupplies.Pavillion",
        "ProductionRunSupplies.Supplier",
        "ProductionRunSupplies.Lot",
        "ProductionRunSupplies.ProductionRunSupplyBatches",
    ];
}
