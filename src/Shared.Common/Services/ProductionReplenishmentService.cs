using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Util;
using Shared.Common.ValueObjects;

namespace Shared.Common.Services;

/// <summary>
/// Works out what a run needs at its origin location: the packing materials of its active
/// products (BOM and packaging), the raw eggs of its active stock-fed supplies and, while a product
/// is active, the grader's consumables. Stock at the origin that nothing needs is listed too, as
/// not required. For one run product, only what that product uses is listed.
/// </summary>
public class ProductionReplenishmentService(IInventoryService inventoryService, IProductService productService)
{
    private readonly IInventoryService _inventoryService = inventoryService;
    private readonly IProductService _productService = productService;

    /// <summary>
    /// With a productionRunProductId, a required product of that run product with no stock at the
    /// origin throws, unless the allow flag of its kind is set: consumables, packing materials
    /// (trade lot stock) or raw eggs (unsorted trade lot stock).
    /// </summary>
    public async Task<List<ProductionReplenishmentModel>> CalculateReplenishmentsAsync(
        ProductionRunModel productionRun,
        Guid? productionRunProductId,
        bool allowInsufficientConsumableStock,
        bool allowInsufficientTradeLotStock,
        bool allowInsufficientUnsortedTradeLotStock)
    {
        (List<ProductionReplenishmentModel> replenishments, List<ProductionReplenishmentModel> shortages) = await CalculateAsync(
            productionRun, productionRunProductId, allowInsufficientConsumableStock, allowInsufficientTradeLotStock, allowInsufficientUnsortedTradeLotStock);

        if (shortages.Count > 0)
        {
            throw new Exception($"Stock insuficiente de {shortages[0].Product.Name}");
        }

        return replenishments;
    }

    /// <summary>
    /// Whether the run product has stock of everything it needs, consumables aside when
    /// allowInsufficientConsumableStock.
    /// </summary>
    public async Task<bool> HasNecessaryReplenishmentsAsync(ProductionRunModel productionRun, Guid productionRunProductId, bool allowInsufficientConsumableStock)
    {
        (_, List<ProductionReplenishmentModel> shortages) = await CalculateAsync(productionRun, productionRunProductId, allowInsufficientConsumableStock, false, false);
        return shortages.Count == 0;
    }

    private async Task<(List<ProductionReplenishmentModel>, List<ProductionReplenishmentModel>)> CalculateAsync(
        ProductionRunModel productionRun,
        Guid? productionRunProductId,
        bool allowInsufficientConsumableStock,
        bool allowInsufficientTradeLotStock,
        bool allowInsufficientUnsortedTradeLotStock)
    {
        List<StockLevel> originStockLevels = await _inventoryService.GetStockLevelsAsync(new InventoryFilter
        {
            LocationIds = [productionRun.OriginLocation!.Id!.Value],
            IncludeVirtual = true
        }, enforceNonExpired: true, enforceNonZeroQuantity: true);

        List<ProductionReplenishmentModel> replenishments = new();
        List<ProductionReplenishmentModel> shortages = new();

        ProductionReplenishmentModel Require(Product product, bool allowInsufficient)
        {
            ProductionReplenishmentModel? replenishment = replenishments.FirstOrDefault(x => x.Product.Id == product.Id);
            if (replenishment is null)
            {
                replenishment = CreateReplenishment(product, true, originStockLevels.Where(x => x.Product.Id == product.Id));
                replenishments.Add(replenishment);
            }

            if (productionRunProductId is not null && !allowInsufficient && replenishment.Lines.Count == 0 && !shortages.Contains(replenishment))
            {
                shortages.Add(replenishment);
            }

            return replenishment;
        }

        // With a run product, only what that product uses; without, what every active product uses.
        List<ProductionRunProductModel> products = productionRun.ActiveProductionRunProducts
            .Where(x => productionRunProductId is null || x.Id == productionRunProductId)
            .ToList();

        foreach (ProductionRunProductModel productionRunProduct in products)
        {
            IEnumerable<Product?> materials = (productionRunProduct.BOM?.Lines ?? []).Select(x => x.Product)
                .Concat((productionRunProduct.ProductPackaging?.ProductPackagingLines ?? []).Select(x => x.Product));
            foreach (Product material in materials.OfType<Product>().Where(x => x.ProductType?.Code == "packingmaterial"))
            {
                Require(material, allowInsufficientTradeLotStock);
            }
        }

        // Raw eggs come from the active stock-fed supplies only; with a run product, from those on
        // its lanes' zones.
        List<ProductionRunSupplyModel> supplies = productionRunProductId is null
            ? productionRun.ActiveProductionRunSupplies
            : [.. products.SelectMany(productionRun.GetSuppliesForProduct).Where(x => x.IsActive)];
        foreach (ProductionRunSupplyModel productionRunSupply in supplies.Where(x => x.InfeedTypeCode == InfeedTypeCode.Stock))
        {
            Product rawEggProduct = await FindRawEggProductAsync(productionRunSupply);
            Require(rawEggProduct, allowInsufficientUnsortedTradeLotStock)
                .ProductionRunSupplyIds.Add(productionRunSupply.Id!.Value);
        }

        if (products.Count > 0)
        {
            foreach (EggGraderEquipmentConsumable consumable in (productionRun.EggGrader?.EggGraderEquipments ?? []).SelectMany(x => x.EggGraderEquipmentConsumables))
            {
                Require(consumable.Product!, allowInsufficientConsumableStock);
            }
        }

        if (productionRunProductId is not null)
        {
            return (replenishments, shortages);
        }

        foreach (IGrouping<Guid?, StockLevel> unneeded in originStockLevels
            .Where(x => replenishments.All(r => r.Product.Id != x.Product.Id))
            .GroupBy(x => x.Product.Id))
        {
            replenishments.Add(CreateReplenishment(unneeded.First().Product, false, unneeded));
        }

        return (replenishments, shortages);
    }

    private static ProductionReplenishmentModel CreateReplenishment(Product product, bool isRequired, IEnumerable<StockLevel> stockLevels)
    {
        ProductionReplenishmentModel replenishment = new() { Product = product, IsRequired = isRequired };
        replenishment.Lines = stockLevels
            .Select(x => new ProductionReplenishmentLineModel { Parent = replenishment, StockLevel = x })
            .ToList();
        return replenishment;
    }

    // The active grade A raw egg product of the supply's production system.
    private async Task<Product> FindRawEggProductAsync(ProductionRunSupplyModel productionRunSupply)
    {
        List<Product> products = await _productService.GetAllAsync(null, new ProductFilter
        {
            IsActive = true,
            ProductTypeIds = [ProductType.RawEggId],
            EggProductionSystemIds = [productionRunSupply.EggProductionSystem!.Id!.Value],
            EggGradeIds = [EggGrade.AId]
        }, ProductUtil.MinimalIncludes);

        if (products.Count != 1)
        {
            throw new Exception("There should be exactly one product for the given EggProductionSystem and ProductType.");
        }

        return products[0];
    }
}
