/*
 * Wraps a production run supply entity for its run model, with pass-through properties. Batch-link
 * models get this supply as their parent, and through it each link finds its batch among the run's
 * batches; ActiveProductionBatch then takes the last link whose batch is active. The status setter
 * writes the navigation and its id together.
 */
using Shared.Common.Entities;
using Shared.Common.Enums;

namespace Shared.Common.Models;

public class ProductionRunSupplyModel : IEntityModel<ProductionRunSupply>
{
    private readonly ProductionRunSupply _entity;

    public ProductionRunSupplyModel(ProductionRunSupply entity, ProductionRunModel productionRun)
    {
        _entity = entity;
        ProductionRun = productionRun;
        // An entity with no list gets an empty one stored on it before wrapping, so the collection
        // never wraps null.
        ProductionRunSupplyBatches = new(entity.ProductionRunSupplyBatches ??= new(), x => new ProductionRunSupplyBatchModel(x, this));
    }

    public ProductionRunModel ProductionRun { get; }

    public Guid? Id => _entity.Id;
    public InfeedTypeCode InfeedTypeCode => _entity.InfeedTypeCode;
    public EggProducerSite? EggProducerSite => _entity.EggProducerSite;
    public EggProductionSystem? EggProductionSystem => _entity.EggProductionSystem;
    public Location? Pavillion => _entity.Pavillion;
    public DateTime? LayDate => _entity.LayDate;
    public List<Guid> ZoneIds => _entity.ZoneIds;

    public bool IsNext { get => _entity.IsNext; set => _entity.IsNext = value; }
    public int SortOrder { get => _entity.SortOrder; set => _entity.SortOrder = value; }

    public ProductionRunSupplyStatus? ProductionRunSupplyStatus
    {
        get => _entity.ProductionRunSupplyStatus;
        set
        {
            _entity.ProductionRunSupplyStatus = value;
            _entity.ProductionRunSupplyStatusId = value?.Id;
        }
    }

    public EntityModelCollection<ProductionRunSupplyBatchModel, ProductionRunSupplyBatch> ProductionRunSupplyBatches { get; }

    /// <summary>
    /// Only the code "active" counts: a null status is inactive, unlike a product's null state.
    /// </summary>
    public bool IsActive => ProductionRunSupplyStatus?.Code == "active";

    /// <summary>The batch this supply feeds that has not ended.</summary>
    public ProductionBatchModel? ActiveProductionBatch => ProductionRunSupplyBatches
        .Select(x => x.ProductionBatch)
        .LastOrDefault(x => x?.IsActive == true);

    public ProductionRunSupply GetEntity() => _entity;
}
