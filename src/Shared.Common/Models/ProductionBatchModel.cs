/*
 * Wraps a production batch and resolves its product and supply links through the owning
 * ProductionRunModel. It finds them by scanning every product and supply of the run for links
 * whose ProductionBatchId equals this batch's Id. The lists are rebuilt on each read. From those
 * links it derives whether the batch has output, whether its trade lot code may still change and
 * whether a supply needs a new batch.
 */
using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>
/// A production batch of the run; its products and supplies are those linked to it.
/// </summary>
public class ProductionBatchModel(ProductionBatch entity, ProductionRunModel productionRun) : IEntityModel<ProductionBatch>
{
    private readonly ProductionBatch _entity = entity;

    /// <summary>
    /// The run model that created this model; all link lookups go through its collections.
    /// </summary>
    public ProductionRunModel ProductionRun { get; } = productionRun;

    public Guid? Id => _entity.Id;
    public string BatchCode => _entity.BatchCode;
    public DateTime ProductionDate => _entity.ProductionDate;
    public long LotSequenceNumber => _entity.LotSequenceNumber;
    public Location? PackingCenterLocation => _entity.PackingCenterLocation;
    public bool ByproductsConfirmed => _entity.ByproductsConfirmed;
    public bool FinishedGoodsConfirmed => _entity.FinishedGoodsConfirmed;

    public string TradeLotCode { get => _entity.TradeLotCode; set => _entity.TradeLotCode = value; }
    public DateTime? StartDateTime { get => _entity.StartDateTime; set => _entity.StartDateTime = value; }
    public DateTime? EndDateTime { get => _entity.EndDateTime; set => _entity.EndDateTime = value; }
    public string? EggProducerCode { get => _entity.EggProducerCode; set => _entity.EggProducerCode = value; }
    public DateTime? LayDate { get => _entity.LayDate; set => _entity.LayDate = value; }
    public DateTime? BestBeforeDate { get => _entity.BestBeforeDate; set => _entity.BestBeforeDate = value; }

    public EggProductionSystem? EggProductionSystem
    {
        get => _entity.EggProductionSystem;
        set
        {
            _entity.EggProductionSystem = value;
            _entity.EggProductionSystemId = value?.Id;
        }
    }

    /// <summary>A batch is active until it is ended.</summary>
    public bool IsActive => EndDateTime is null;

    /// <summary>
    /// Each read scans the run's products; a batch with a null Id matches links whose
    /// ProductionBatchId is also null.
    /// </summary>
    public List<ProductionRunProductModel> ProductionRunProducts => ProductionRun.ProductionRunProducts
        .Where(x => x.ProductionRunProductBatches.Any(y => y.ProductionBatchId == Id))
        .ToList();

    public List<ProductionRunProductBatchModel> ProductionRunProductBatches => ProductionRun.ProductionRunProducts
        .SelectMany(x => x.ProductionRunProductBatches)
        .Where(x => x.ProductionBatchId == Id)
        .ToList();

    public List<ProductionRunSupplyBatchModel> ProductionRunSupplyBatches => ProductionRun.ProductionRunSupplies
        .SelectMany(x => x.ProductionRunSupplyBatches)
        .Where(x => x.ProductionBatchId == Id)
        .ToList();

    public List<ProductionRunProductModel> ActiveProductionRunProducts => ProductionRunProducts.Where(x => x.IsActive).ToList();

    /// <summary>
    /// Goes from this batch's supply links to their supplies, keeps the active ones and drops
    /// repeats by default equality.
    /// </summary>
    public List<ProductionRunSupplyModel> ActiveProductionRunSupplies => ProductionRunSupplyBatches
        .Select(x => x.ProductionRunSupply)
        .Where(x => x.IsActive)
        .Distinct()
        .ToList();

    public bool HasAnyProductionRunSupplyBatchWithOutput => ProductionRunSupplyBatches.Any(x => x.HasOutput);

    /// <summary>
    /// ProductionRunProductBatchModel counts output as a Quantity above zero.
    /// </summary>
    public bool HasAnyProductionRunProductBatchWithOutput => ProductionRunProductBatches.Any(x => x.HasOutput);

    /// <summary>
    /// The trade lot code is printed on the labels, so it may change only before any box of the
    /// batch is labelled or confirmed.
    /// </summary>
    public bool CanChangeTradeLotCode => !ProductionRunProductBatches
        .SelectMany(x => x.ProductionRunBoxes)
        .Any(x => x.LabeledAt is not null || x.ConfirmedAt is not null);

    /// <summary>
    /// A supply whose eggs come from another production system or producer needs its own batch.
    /// </summary>
    public bool MustStartNewBatchFor(ProductionRunSupplyModel productionRunSupply)
    {
        // Example: a batch with producer code P1 and a supply from site P2 of the same system
        // needs a new batch. Two null systems count as equal, and a supply with no site matches
        // only a batch with no producer code.
        return productionRunSupply.EggProductionSystem?.Id != EggProductionSystem?.Id
            || productionRunSupply.EggProducerSite?.Code != EggProducerCode;
    }

    public ProductionBatch GetEntity() => _entity;
}
