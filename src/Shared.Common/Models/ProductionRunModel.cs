using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>
/// A production run with its batches, products and supplies. Zones of the egg grader belong to
/// partitions; each partition can run its own batch.
/// </summary>
public class ProductionRunModel : IEntityModel<ProductionRun>
{
    private readonly ProductionRun _entity;

    public ProductionRunModel(ProductionRun entity)
    {
        _entity = entity;
        EggGrader = entity.EggGrader is null ? null : new EggGraderModel(entity.EggGrader);
        ProductionBatches = new(entity.ProductionBatches ??= new(), x => new ProductionBatchModel(x, this));
        ProductionRunProducts = new(entity.ProductionRunProducts ??= new(), x => new ProductionRunProductModel(x, this));
        ProductionRunSupplies = new(entity.ProductionRunSupplies ??= new(), x => new ProductionRunSupplyModel(x, this));
    }

    public Guid? Id => _entity.Id;
    public DateTime Date => _entity.Date;
    public Guid? EggGraderId => _entity.EggGraderId;
    public EggGraderModel? EggGrader { get; }
    public Location? OriginLocation => _entity.OriginLocation;
    public Location? DestinationLocation => _entity.DestinationLocation;
    public Location? PackingCenterLocation => _entity.PackingCenterLocation;

    public ProductionRunStatus? ProductionRunStatus
    {
        get => _entity.ProductionRunStatus;
        set
        {
            _entity.ProductionRunStatus = value;
            _entity.ProductionRunStatusId = value?.Id;
        }
    }

    public EntityModelCollection<ProductionBatchModel, ProductionBatch> ProductionBatches { get; }
    public EntityModelCollection<ProductionRunProductModel, ProductionRunProduct> ProductionRunProducts { get; }
    public EntityModelCollection<ProductionRunSupplyModel, ProductionRunSupply> ProductionRunSupplies { get; }

    public List<ProductionBatchModel> ActiveProductionBatches => ProductionBatches.Where(x => x.IsActive).ToList();
    public List<ProductionRunProductModel> ActiveProductionRunProducts => ProductionRunProducts.Where(x => x.IsActive).ToList();
    public List<ProductionRunSupplyModel> ActiveProductionRunSupplies => ProductionRunSupplies.Where(x => x.IsActive).ToList();

    /// <summary>
    /// As many batches may run at once as the egg grader has partitions.
    /// </summary>
    public int MaxConcurrentBatches => Math.Max(1, EggGrader?.Zones.Select(x => x.Partition).Distinct().Count() ?? 1);

    /// <summary>
    /// The supplies on the grader now: the active ones and the one queued next.
    /// </summary>
    public List<ProductionRunSupplyModel> GetCurrentProductionRunSupplies() => ProductionRunSupplies.Where(x => x.IsActive || x.IsNext).ToList();

    /// <summary>
    /// Supplies feeding a zone that holds one of the product's lanes, active ones first, then by
    /// sort order.
    /// </summary>
    public List<ProductionRunSupplyModel> GetSuppliesForProduct(ProductionRunProductModel productionRunProduct)
    {
        List<Guid> zoneIds = (EggGrader?.Zones ?? [])
            .Where(x => x.Lanes.Intersect(productionRunProduct.Lanes).Any())
            .Select(x => x.Id)
            .ToList();

        return ProductionRunSupplies
            .Where(x => x.ZoneIds.Intersect(zoneIds).Any())
            .OrderByDescending(x => x.IsActive)
            .ThenBy(x => x.SortOrder)
            .ToList();
    }

    public List<int> GetPartitionsForZones(List<Guid> zoneIds)
    {
        return (EggGrader?.Zones ?? [])
            .Where(x => zoneIds.Contains(x.Id))
            .Select(x => x.Partition)
            .Distinct()
            .ToList();
    }

    public List<ProductionRunSupplyModel> SuppliesInScope(List<int> partitions)
    {
        return ProductionRunSupplies
            .Where(x => GetPartitionsForZones(x.ZoneIds).Intersect(partitions).Any())
            .ToList();
    }

    /// <summary>
    /// The active batch fed by a supply in the given partitions.
    /// </summary>
    public ProductionBatchModel? GetCurrentBatchForScope(List<int> partitions)
    {
        return ActiveProductionBatches.FirstOrDefault(x => x.ProductionRunSupplyBatches
            .Any(y => GetPartitionsForZones(y.ProductionRunSupply.ZoneIds).Intersect(partitions).Any()));
    }

    public ProductionRun GetEntity() => _entity;
}
