/*
 * Declares the operations on a production run. Most take the run id, but box labelling and
 * confirmation from a grader take the grader id and the batch code instead. Supplies are added,
 * reordered, removed and activated. Products are added, updated, started, paused and finished.
 * Replenishments move stock to the run and back. Boxes are labelled, preprinted and confirmed.
 * Batches get their trade lot code, their confirmations and their finish. Finally the run is
 * finalized, optionally returning all replenishments.
 */
using Shared.Common.Entities;
using Shared.Common.ValueObjects;

namespace Shared.Common.Interfaces;

/// <summary>
/// Production runs and their operational lifecycle: supplies, products, replenishments, boxes,
/// batches and finishing.
/// </summary>
public interface IProductionRunService : IEntityService<ProductionRun>
{
    Task<ProductionRun?> FindUnfinishedByEggGraderIdAsync(Guid eggGraderId, string[]? includes = null);
    Task<List<ProductionRun>> GetUnfinishedAsync(string[]? includes = null);
    /// <summary>
    /// Unlike the Find methods, this returns a Series that is not nullable.
    /// </summary>
    Task<Series> DeduceProductionSeriesAsync(Guid eggGraderId);
    Task<bool> IsEggGraderCommittedAsync(Guid eggGraderId);

    Task AddSupplyAsync(Guid productionRunId, ProductionRunSupply newProductionRunSupply);
    Task MoveSupplyUpAsync(Guid productionRunId, Guid productionRunSupplyId);
    Task MoveSupplyDownAsync(Guid productionRunId, Guid productionRunSupplyId);
    Task RemoveSupplyAsync(Guid productionRunId, Guid productionRunSupplyId);
    Task ActivateSupplyAsync(Guid productionRunId, Guid productionRunSupplyId);

    Task AddProductAsync(Guid productionRunId, ProductionRunProduct newProductionRunProduct);
    Task UpdateProductAsync(Guid productionRunId, ProductionRunProduct updatedProductionRunProduct);
    Task RemoveProductAsync(Guid productionRunId, Guid productionRunProductId);
    Task StartProductAsync(Guid productionRunId, Guid productionRunProductId);
    Task StartAllProductsAsync(Guid productionRunId);
    Task PauseProductAsync(Guid productionRunId, Guid productionRunProductId);
    Task FinishProductAsync(Guid productionRunId, Guid productionRunProductId);

    /// <summary>
    /// The stock line is identified by a StockLevelReference; a return also names the destination
    /// location.
    /// </summary>
    Task AddReplenishmentAsync(Guid productionRunId, StockLevelReference stockLevelReference, decimal quantity);
    Task ReturnReplenishmentAsync(Guid productionRunId, StockLevelReference stockLevelReference, decimal quantity, Guid destinationLocationId);
    Task ReturnAllReplenishmentsAsync(Guid productionRunId);

    /// <summary>
    /// The grader forms identify the batch by its code and the product by GTIN, and return a Guid;
    /// the manual and simulated forms take run and batch ids and return a string.
    /// </summary>
    Task<Guid> ReportBoxLabeledAsync(Guid eggGraderId, string productionBatchCode, string gtin, string boxCode);
    Task<string> ReportBoxLabeledSimulatedAsync(Guid productionRunId, Guid productionBatchId, string gtin);
    Task<List<string>> PreprintBoxesAsync(Guid productionRunId, Guid productionBatchId, string gtin, int quantity);
    Task<Guid> ConfirmBoxAsync(Guid eggGraderId, string productionBatchCode, string gtin, string boxCode);
    Task<string> ConfirmBoxManualAsync(Guid productionRunId, Guid productionBatchId, string gtin);
    Task<string> ConfirmBoxSimulatedAsync(Guid productionRunId, Guid productionBatchId, string gtin);

    /// <summary>
    /// ProductionBatchModel.CanChangeTradeLotCode holds the rule for when the code may still
    /// change.
    /// </summary>
    Task ChangeBatchTradeLotCodeAsync(Guid productionRunId, Guid productionBatchId, string newTradeLotCode);
    Task SetBatchAwaitingConfirmationAsync(Guid productionRunId, Guid productionBatchId, bool value);
    Task ConfirmSupplyBatchAsync(Guid productionRunId, Guid productionBatchId, Guid productionRunSupplyBatchId, decimal crackedQuantity, decimal dirtyQuantity);
    Task ConfirmBatchByproductsAsync(Guid productionRunId, Guid productionBatchId);
    Task ConfirmBatchFinishedProductsAsync(Guid productionRunId, Guid productionBatchId);
    Task FinishBatchAsync(Guid productionRunId, Guid productionBatchId);
    /// <summary>
    /// returnAllReplenishments chooses whether replenishments still at the run are returned as part
    /// of finalizing.
    /// </summary>
    Task FinalizeProductionRunAsync(Guid productionRunId, bool returnAllReplenishments);
}
