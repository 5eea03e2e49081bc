/*
 * Wraps one box of a product batch; the labelling and confirmation times write through to the
 * entity.
 */
using Shared.Common.Entities;

namespace Shared.Common.Models;

public class ProductionRunBoxModel(ProductionRunBox entity, ProductionRunProductBatchModel productionRunProductBatch) : IEntityModel<ProductionRunBox>
{
    private readonly ProductionRunBox _entity = entity;

    /// <summary>
    /// Back link to the product batch model whose box collection created this model.
    /// </summary>
    public ProductionRunProductBatchModel ProductionRunProductBatch { get; } = productionRunProductBatch;

    public string BoxCode => _entity.BoxCode;
    public DateTime? LabeledAt { get => _entity.LabeledAt; set => _entity.LabeledAt = value; }
    public DateTime? ConfirmedAt { get => _entity.ConfirmedAt; set => _entity.ConfirmedAt = value; }

    public ProductionRunBox GetEntity() => _entity;
}
