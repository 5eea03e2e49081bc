/*
 * Wraps a product's link to a batch. Boxes are wrapped in an EntityModelCollection over the
 * entity's list, so adding or removing a box reaches the entity.
 */
using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>
/// A product's link to a batch; the batch is the run model's own instance.
/// </summary>
public class ProductionRunProductBatchModel : IEntityModel<ProductionRunProductBatch>
{
    private readonly ProductionRunProductBatch _entity;

    public ProductionRunProductBatchModel(ProductionRunProductBatch entity, ProductionRunProductModel productionRunProduct)
    {
        _entity = entity;
        ProductionRunProduct = productionRunProduct;
        // A null box list is replaced with a new list on the entity before wrapping, so the
        // collection mirrors into a list the entity holds.
        ProductionRunBoxes = new(entity.ProductionRunBoxes ??= new(), x => new ProductionRunBoxModel(x, this));
    }

    public ProductionRunProductModel ProductionRunProduct { get; }

    public Guid? Id => _entity.Id;
    public Guid? ProductionBatchId => _entity.ProductionBatchId;
    /// <summary>
    /// Looked up by id in the run on each read; null when no batch of the run has that id.
    /// </summary>
    public ProductionBatchModel? ProductionBatch => ProductionRunProduct.ProductionRun.ProductionBatches.FirstOrDefault(x => x.Id == ProductionBatchId);

    public decimal Quantity { get => _entity.Quantity; set => _entity.Quantity = value; }
    public decimal ReportedQuantity { get => _entity.ReportedQuantity; set => _entity.ReportedQuantity = value; }

    public EntityModelCollection<ProductionRunBoxModel, ProductionRunBox> ProductionRunBoxes { get; }

    /// <summary>Confirmed boxes are the batch output of the product.</summary>
    public bool HasOutput => Quantity > 0;

    public ProductionRunProductBatch GetEntity() => _entity;
}
