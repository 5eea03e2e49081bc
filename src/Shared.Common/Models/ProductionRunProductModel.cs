/*
 * Wraps a production run product entity for its run model: reads and writes pass straight to the
 * entity, and setting the packaging or production state writes both the navigation and its id. The
 * constructor gives the entity an empty batch-link list when it has none, and wraps that list so
 * each link model gets this product as its parent. The flags read the state code, and a null state
 * counts as active and not finished.
 */
using Shared.Common.Entities;

namespace Shared.Common.Models;

public class ProductionRunProductModel : IEntityModel<ProductionRunProduct>
{
    private readonly ProductionRunProduct _entity;

    public ProductionRunProductModel(ProductionRunProduct entity, ProductionRunModel productionRun)
    {
        _entity = entity;
        ProductionRun = productionRun;
        // The ??= stores the empty list on the entity itself, so the collection is never built
        // over null.
        ProductionRunProductBatches = new(entity.ProductionRunProductBatches ??= new(), x => new ProductionRunProductBatchModel(x, this));
    }

    public ProductionRunModel ProductionRun { get; }

    public Guid? Id => _entity.Id;
    public Product? Product => _entity.Product;
    public BOM? BOM => _entity.BOM;
    public List<int> Lanes => _entity.Lanes;

    public DateTime? StartDate { get => _entity.StartDate; set => _entity.StartDate = value; }
    public decimal Quantity { get => _entity.Quantity; set => _entity.Quantity = value; }
    public decimal ReportedQuantity { get => _entity.ReportedQuantity; set => _entity.ReportedQuantity = value; }

    public ProductPackaging? ProductPackaging
    {
        get => _entity.ProductPackaging;
        set
        {
            _entity.ProductPackaging = value;
            // value?.Id clears the foreign key along with the navigation, so the id never names a
            // different packaging.
            _entity.ProductPackagingId = value?.Id;
        }
    }

    public ProductionState? ProductionState
    {
        get => _entity.ProductionState;
        set
        {
            _entity.ProductionState = value;
            _entity.ProductionStateId = value?.Id;
        }
    }

    public EntityModelCollection<ProductionRunProductBatchModel, ProductionRunProductBatch> ProductionRunProductBatches { get; }

    /// <summary>A product is active from when it leaves draft until it is finished.</summary>
    public bool IsActive => ProductionState?.Code is not ("draft" or "finished");

    /// <summary>
    /// A null state is not "finished", so a product with no state and one lane can start; with no
    /// lanes it never can.
    /// </summary>
    public bool CanStart => ProductionState?.Code != "finished" && Lanes.Count > 0;

    /// <summary>The link to the batch that has not ended.</summary>
    public ProductionRunProductBatchModel? CurrentProductionRunProductBatch => ProductionRunProductBatches
        .LastOrDefault(x => x.ProductionBatch?.IsActive == true);

    public ProductionRunProduct GetEntity() => _entity;
}
