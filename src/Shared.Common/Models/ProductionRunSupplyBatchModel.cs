using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>
/// A supply's link to a batch, with the cracked and dirty eggs confirmed for it.
/// </summary>
public class ProductionRunSupplyBatchModel(ProductionRunSupplyBatch entity, ProductionRunSupplyModel productionRunSupply) : IEntityModel<ProductionRunSupplyBatch>
{
    private readonly ProductionRunSupplyBatch _entity = entity;

    public ProductionRunSupplyModel ProductionRunSupply { get; } = productionRunSupply;

    public Guid? Id => _entity.Id;
    public Guid? ProductionBatchId => _entity.ProductionBatchId;
    public ProductionBatchModel? ProductionBatch => ProductionRunSupply.ProductionRun.ProductionBatches.FirstOrDefault(x => x.Id == ProductionBatchId);

    public bool IsConfirmed { get => _entity.IsConfirmed; set => _entity.IsConfirmed = value; }
    public decimal CrackedQuantity { get => _entity.CrackedQuantity; set => _entity.CrackedQuantity = value; }
    public decimal DirtyQuantity { get => _entity.DirtyQuantity; set => _entity.DirtyQuantity = value; }

    /// <summary>Cracked and dirty eggs are the supply's byproduct output.</summary>
    public bool HasOutput => CrackedQuantity + DirtyQuantity > 0;

    public ProductionRunSupplyBatch GetEntity() => _entity;
}
