/*
 * Adds box records to a production run, removes draft products and supplies, and returns
 * replenishment stock through stock movement documents. Every public operation except SaveAsync
 * first waits on _saveGate and releases it in finally. Most operations join a transaction that is
 * already open and start their own only when none exists; the two box-labelling reports always
 * start their own. Each loads the run with ProductionRunUtil.Includes and wraps it in
 * ProductionRunModel, then changes the model's collections. Changes are persisted through the
 * overridden SaveAsync, which validates the run and raises a created or updated event. Any
 * exception rolls back a transaction the method owns and is rethrown.
 */
using Shared.Common.Entities;
using Microsoft.EntityFrameworkCore;
using Shared.Common.Models;
using Shared.Common.Exceptions;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Services;
using Shared.Common.Util;
using Shared.Common.ValueObjects;
using System.Threading.Tasks;

namespace Shared.DB.Services;

public partial class DBProductionRunService : DBBaseEntityService<ProductionRun>, IProductionRunService
{
    /// <summary>
    /// Creates quantity manual boxes on the current batch of the active product whose packaging
    /// GTIN matches, and returns their codes in creation order. The codes are consecutive, starting
    /// from the repository's next manual code. If quantity is zero or negative, the loop does not
    /// run, the run is still saved, and an empty list is returned.
    /// </summary>
    public async Task<List<string>> PreprintBoxesAsync(Guid productionRunId, Guid productionBatchId, string gtin, int quantity)
    {
        // The gate is awaited outside the try, so the finally releases it only after it was
        // actually acquired. Operations on the same service instance run one at a time from load
        // to save.
        await _saveGate.WaitAsync();
        try
        {
            // When an outer transaction is already current, transaction is null and this method
            // neither commits nor rolls back, leaving that to the outer owner. A using declaration
            // on null is allowed.
            using var transaction = _dbContext.Database.CurrentTransaction is not null ? null : await _dbContext.Database.BeginTransactionAsync();
            try
            {
                var entity = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes) ??
                       throw new ProductionRunNotFoundException("ProductionRun not found.");
            
                var productionRun = new ProductionRunModel(entity);
                // Takes the first active product whose packaging GTIN equals gtin. A product with
                // null packaging never matches.
                var productionRunProduct = productionRun.ActiveProductionRunProducts.FirstOrDefault(prp => prp.ProductPackaging?.GTIN == gtin) ??
                                           throw new ProductionRunProductNotFoundException();
                var productionRunProductBatch = productionRunProduct.CurrentProductionRunProductBatch;
                var productionBatch = productionRunProductBatch?.ProductionBatch;

                if (productionRunProductBatch is null || productionBatch is null)
                    throw new ProductionBatchNotFoundException();

                 // Checks that the product's current batch is also one of the run's own production
                 // batches, matched by id, and throws if it is not.
                 productionBatch = productionRun.ProductionBatches.FirstOrDefault(pb => pb.Id == productionBatch.Id) ??
                                          throw new ProductionBatchNotFoundException();

                // The repository is asked only once. The remaining codes are derived locally with
                // IncBoxCode, so the repository does not see codes created in this loop until they
                // are saved.
                string boxCode = await _productionRunBoxRepository.GetNextManualBoxCodeAsync();
                var createdCodes = new List<string>();
                // For example, quantity 3 starting at code "AB000000007" creates AB000000007,
                // AB000000008 and AB000000009.
                for (int i = 1; i <= quantity; i++)
                {
                    // caso o produto tenha sido previamente impresso e descartado
                    var box = productionRunProductBatch.ProductionRunBoxes.FirstOrDefault(prb => prb.BoxCode == boxCode);
                    // Only boxes already in the current batch are checked. One clash aborts the
                    // whole call, the catch rolls back, and none of the boxes are saved.
                    if (box != null)
                    {
                        throw new Exception("Box already exists");
                    }
                    
                    var productionRunProductBatchBox = new ProductionRunBox()
                    {
                        BoxCode = boxCode,
                        IsManual = true
                    };
                    // The box is added only to the model collection. It reaches the database when
                    // GetEntity is saved below.
                    productionRunProductBatch.ProductionRunBoxes.Add(new ProductionRunBoxModel(productionRunProductBatchBox, productionRunProductBatch));
                    createdCodes.Add(boxCode);

                    boxCode = IncBoxCode(boxCode);
                }
            
                // All boxes of the call are written in a single save.
                await SaveAsync(productionRun.GetEntity());
                if (transaction != null)
                    await transaction.CommitAsync();
                return createdCodes;
            }
            catch
            {
                if (transaction != null)
                    await transaction.RollbackAsync();
                throw;
            }
        }
        finally
        {
            _saveGate.Release();
        }
    }
    
    // incrementa last 9 digits keeping first 2 char
    private static string IncBoxCode(string boxCode)
    {
        // Keeps the first two characters and treats the rest as a number, for example
        // "XY000000123" becomes "XY000000124". The modulo wraps 999999999 to 0, giving
        // "XY000000000", and D9 pads back to nine digits. A code shorter than two characters or
        // with a non-numeric tail throws here.
        string prefix = boxCode[..2];
        long numericPart = long.Parse(boxCode[2..]);
        numericPart = (numericPart + 1) % 1_000_000_000;
        return prefix + numericPart.ToString("D9");
    }

    /// <summary>
    /// Deletes one product from the run, allowed only while that product is in the draft production
    /// state.
    /// </summary>
    public async Task RemoveProductAsync(Guid productionRunId, Guid productionRunProductId)
    {
        await _saveGate.WaitAsync();
        try
        {
            using var transaction = _dbContext.Database.CurrentTransaction is not null ? null : await _dbContext.Database.BeginTransactionAsync();
            try
            {
                var entity = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes) ??
                       throw new ProductionRunNotFoundException("ProductionRun not found.");
                var productionRun = new ProductionRunModel(entity);
                var productionRunProduct = productionRun.ProductionRunProducts.FirstOrDefault(x => x.Id == productionRunProductId) ??
                                           throw new Exception("Produto não encontrado");

                // The state code is compared to the literal "draft". Any other state throws, and
                // the transaction the method owns is rolled back before anything is saved.
                if (productionRunProduct.ProductionState.Code != "draft")
                {
                    throw new Exception(@"Só é possivel remover produtos em rascunho");
                }

                productionRun.ProductionRunProducts.Remove(productionRunProduct); // Marks that product to be removed from the DB
            
                await SaveAsync(productionRun.GetEntity());
                if (transaction != null)
                    await transaction.CommitAsync();
            }
            catch
            {
                if (transaction != null)
                    await transaction.RollbackAsync();
                throw;
            }
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>
    /// Deletes one supply from the run. Unlike RemoveProductAsync, no production state is checked.
    /// A missing supply id throws ProductionRunNotFoundException carrying a supply message.
    /// </summary>
    public async Task RemoveSupplyAsync(Guid productionRunId, Guid productionRunSupplyId)
    {
        await _saveGate.WaitAsync();
        try
        {
            using var transaction = _dbContext.Database.CurrentTransaction is not null ? null : await _dbContext.Database.BeginTransactionAsync();
            try
            {
                var entity = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes) ??
                       throw new ProductionRunNotFoundException("ProductionRun not found.");
                var productionRun = new ProductionRunModel(entity);
                var productionRunSupply = productionRun.ProductionRunSupplies.FirstOrDefault(x => x.Id == productionRunSupplyId) ??
                                          throw new ProductionRunNotFoundException("Fornecimento não encontrado");

                productionRun.ProductionRunSupplies.Remove(productionRunSupply); // Marks that supply to be removed from the DB
            
                await SaveAsync(productionRun.GetEntity());
                if (transaction != null)
                    await transaction.CommitAsync();
            }
            catch
            {
                if (transaction != null)
                    await transaction.RollbackAsync();
                throw;
            }
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>
    /// Records a box labelled on a grader against that grader's unfinished run and returns the run
    /// id. The box goes on the current batch of the active product matching gtin.
    /// </summary>
    public async Task<Guid> ReportBoxLabeledAsync(Guid eggGraderId, string productionBatchCode, string gtin, string boxCode)
    {
        await _saveGate.WaitAsync();
        try
        {
            // A new transaction is always begun here, with no check for one that is already
            // current.
            using var transaction = await _dbContext.Database.BeginTransactionAsync();
            try
            {
                var productionRun = await GetUnfinishedProductionRunAsync(eggGraderId);
                var productionRunModel = new ProductionRunModel(productionRun);
                var productionRunProduct = productionRunModel.ActiveProductionRunProducts.FirstOrDefault(prp => prp.ProductPackaging?.GTIN == gtin) ??
                                           throw new ProductionRunProductNotFoundException();

                // The batch code is only checked for existence in the run. The box is still
                // attached to the product's current batch, not to the batch found by this code.
                if (productionRunModel.ProductionBatches.FirstOrDefault(pb => pb.BatchCode == productionBatchCode) == null)
                    throw new Exception($"Production batch with code {productionBatchCode} not found");

                var productionRunProductBatch = productionRunProduct.CurrentProductionRunProductBatch;
                var productionBatch = productionRunProductBatch?.ProductionBatch;

                if (productionRunProductBatch is null || productionBatch is null)
                    throw new ProductionBatchNotFoundException();

                var box = productionRunProductBatch.ProductionRunBoxes.FirstOrDefault(prb => prb.BoxCode == boxCode);
                // Repeating a report for a code that already exists in the current batch changes
                // nothing and returns the same run id. The uncommitted transaction is disposed by
                // the using declaration.
                if (box != null)
                {
                    return productionRun.Id!.Value;
                }

                // LabeledAt uses local time from DateTime.Now.
                var productionRunProductBatchBox = new ProductionRunBox()
                {
                    BoxCode = boxCode,
                    LabeledAt = DateTime.Now
                };
                productionRunProductBatch.ProductionRunBoxes.Add(new ProductionRunBoxModel(productionRunProductBatchBox, productionRunProductBatch));
                // Each new box increments both counters by one, which keeps the batch total and
                // the product total moving together. A duplicate report increments neither.
                productionRunProductBatch.ReportedQuantity += 1;
                productionRunProduct.ReportedQuantity += 1;

                await SaveAsync(productionRunModel.GetEntity());
                await transaction.CommitAsync();
                return productionRun.Id!.Value;
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>
    /// Simulates a labelled box on the run identified by id: it takes the next simulated code from
    /// the repository, adds the box to the current batch of the matching product, and returns that
    /// code. A duplicate code throws instead of being ignored.
    /// </summary>
    public async Task<string> ReportBoxLabeledSimulatedAsync(Guid productionRunId, Guid productionBatchId, string gtin)
    {
        await _saveGate.WaitAsync();
        try
        {
            using var transaction = await _dbContext.Database.BeginTransactionAsync();
            try
            {
                var productionRun = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes) ??
                       throw new ProductionRunNotFoundException("ProductionRun not found.");

                var productionRunModel = new ProductionRunModel(productionRun);
                var productionRunProduct = productionRunModel.ActiveProductionRunProducts.FirstOrDefault(prp => prp.ProductPackaging?.GTIN == gtin) ??
                                           throw new ProductionRunProductNotFoundException();

                var productionRunProductBatch = productionRunProduct.CurrentProductionRunProductBatch;
                var productionBatch = productionRunProductBatch?.ProductionBatch;

                if (productionRunProductBatch is null || productionBatch is null)
                    throw new ProductionBatchNotFoundException();

                // The duplicate check below compares against boxes of the current batch only.
                string boxCode = await _productionRunBoxRepository.GetNextSimulatedBoxCodeAsync();

                var box = productionRunProductBatch.ProductionRunBoxes.FirstOrDefault(prb => prb.BoxCode == boxCode);
                if (box != null)
                {
                    throw new Exception("Box already exists");
                }

                var productionRunProductBatchBox = new ProductionRunBox()
                {
                    BoxCode = boxCode,
                    LabeledAt = DateTime.Now
                };
                productionRunProductBatch.ProductionRunBoxes.Add(new ProductionRunBoxModel(productionRunProductBatchBox, productionRunProductBatch));

                productionRunProductBatch.ReportedQuantity += 1;
                productionRunProduct.ReportedQuantity += 1;

                // Save the updated production run
                await SaveAsync(productionRun);
                await transaction.CommitAsync();
                return boxCode;
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>
    /// Public entry point that loads the run and returns every non-required replenishment line to
    /// where it came from. The run itself is not saved here; only stock movement documents are
    /// written.
    /// </summary>
    public async Task ReturnAllReplenishmentsAsync(Guid productionRunId)
    {
        await _saveGate.WaitAsync();
        try
        {
            using var transaction = _dbContext.Database.CurrentTransaction is not null ? null : await _dbContext.Database.BeginTransactionAsync();
            try
            {
                var productionRun = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes) ??
                       throw new ProductionRunNotFoundException("ProductionRun not found.");

                var productionRunModel = new ProductionRunModel(productionRun);

                // Return all the replenishment inventory back to the main warehouse
                await ReturnAllReplenishmentsAsync(productionRunModel);
                if (transaction != null)
                    await transaction.CommitAsync();
            }
            catch
            {
                if (transaction != null)
                    await transaction.RollbackAsync();
                throw;
            }
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>
    /// For each non-required line it looks up the stock history of that product and handling unit
    /// at the run's origin location. It then sends the line's whole stock level back to the
    /// counterpart location of the latest inbound movement that came from another location.
    /// </summary>
    private async Task ReturnAllReplenishmentsAsync(ProductionRunModel productionRunModel)
    {
        var replenishments = await _productionReplenishmentService.CalculateReplenishmentsAsync(productionRunModel, null, false, false, true);

        Console.WriteLine($"replenishments.Count: {replenishments.Count}");

        // Lines from all calculated replenishments are handled as one flat sequence.
        var lines = replenishments.SelectMany(r => r.Lines);
        foreach (var line in lines)
        {
            // Required lines are left in place.
            if (!line.Parent.IsRequired)
            {
                var existingStockLevel = line.StockLevel;

                var stockMovements = await _inventoryService.GetStockHistoryAsync(new InventoryFilter
                {
                    LocationIds = new List<Guid>(1) { productionRunModel.OriginLocation.Id!.Value },
                    HandlingUnitId = existingStockLevel.HandlingUnit.Id,
                    ProductIds = new List<Guid>(1) { existingStockLevel.Product.Id!.Value}
                });

                // Get the last incoming stock movement from a location different to the current 
                var lastMovement = stockMovements.Where(m => m.Direction == Common.Enums.StockMovementDirection.in_)
                                                .Where(m => m.CounterpartLocationId is not null && m.LocationId != m.CounterpartLocationId)
                                                .OrderByDescending(m => m.Date)
                                                .FirstOrDefault();

                // A line with no qualifying inbound movement has no known source location, so it
                // is skipped and not returned.
                if (lastMovement == null)
                {
                    Console.WriteLine($"lastMovement is null");
                    continue; // nothing to return
                }
                // The document series is derived from the run's egg grader. A run without a grader
                // throws at .Value.
                var eggGraderId = productionRunModel.EggGraderId!.Value;
                var series = await DeduceProductionSeriesAsync(eggGraderId);

                // Passing the stock level itself means the document moves that stock level's full
                // quantity.
                var document = await _stockMovementHelperService.CreateMSDocumentAsync(
                                series,
                                existingStockLevel,
                                lastMovement.CounterpartLocation,
                                true);

                // A document is saved for each returned line as soon as it is built, inside the
                // loop.
                var documentId = await _documentService.SaveDocumentAsync(document);

                Console.WriteLine($"Created document with ID: {documentId} for returning replenishment of Product: {existingStockLevel.Product.Name}, Quantity: {existingStockLevel.Quantity}");
            }
        }
    }

    /// <summary>
    /// Moves quantity of one handling unit's stock to destinationLocationId and writes off whatever
    /// remains of that stock level to the breakage and loss location.
    /// </summary>
    public async Task ReturnReplenishmentAsync(Guid productionRunId, StockLevelReference stockLevelReference, decimal quantity, Guid destinationLocationId)
    {
        await _saveGate.WaitAsync();
        try
        {
            using var transaction = _dbContext.Database.CurrentTransaction is not null ? null : await _dbContext.Database.BeginTransactionAsync();
            try
            {
                // These checks run inside the try, so a failure still reaches the rollback path.
                if (stockLevelReference.HandlingUnitId == null)
                {
                    throw new Exception("HandlingUnitId cannot be null.");
                }

                // Zero passes this check. A zero quantity writes off the whole stock level and
                // creates a move document for zero.
                if (quantity < 0)
                {
                    throw new Exception("Quantidade inválida.");
                }

                var entity = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes) ??
                       throw new ProductionRunNotFoundException("ProductionRun not found.");
                var productionRun = new ProductionRunModel(entity);

                // Find the existing Stock Level
                var eggGraderId = productionRun.EggGraderId!.Value;
                var terminalSeries = await DeduceProductionSeriesAsync(eggGraderId);
                var filter = new InventoryFilter
                {
                    ProductIds = new List<Guid>(1) {stockLevelReference.ProductId },
                    LocationIds = new List<Guid>(1) { stockLevelReference.LocationId },
                    HandlingUnitId = stockLevelReference.HandlingUnitId,
                    LotId = stockLevelReference.LotId
                };
                // The filter must match exactly one stock level. Zero matches and more than one
                // match both throw.
                var existingStockLevels = await _inventoryService.GetStockLevelsAsync(filter, true, true);
                if (existingStockLevels.Count == 0)
                    throw new Exception("Nivel de stock não encontrado");

                if (existingStockLevels.Count > 1)
                    throw new Exception("Encontrado mais do que um nivel de stock");

                var existingStockLevel = existingStockLevels.First();
                // For example, with 10 in stock and quantity 7, the remainder of 3 goes to
                // Location.BreakageLossId with the flag false, then 7 go to the destination with
                // the flag true. With quantity equal to 10, only the move document is created.
                if (quantity > existingStockLevel.Quantity)
                    throw new Exception("Quantidade a devolver é superior à quantidade disponível no nível de stock");

                if (quantity < existingStockLevel.Quantity)
                {
                    // Write-off the remainder
                    var remainderDocument = await _stockMovementHelperService.CreateMSDocumentAsync(
                                terminalSeries,
                                stockLevelReference,
                                existingStockLevel.Quantity - quantity,
                                Location.BreakageLossId,
                                false);

                    // The write-off document is saved before the move document is created.
                    await _documentService.SaveDocumentAsync(remainderDocument);
                }

                // Create a stock move document
                var document = await _stockMovementHelperService.CreateMSDocumentAsync(
                    terminalSeries,
                    stockLevelReference  ,
                    quantity,
                    destinationLocationId,
                    true);

                await _documentService.SaveDocumentAsync(document);

                // The run is saved even though this method does not change it, so it is validated
                // again and an updated event is raised.
                await SaveAsync(productionRun.GetEntity());

                if (transaction != null)
                    await transaction.CommitAsync();
            }
            catch
            {
                if (transaction != null)
                    await transaction.RollbackAsync();
                throw;
            }
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>
    /// Validates the run, saves it through _saveAsync, and raises EntityCreatedEvent when the run
    /// had no id beforehand or EntityUpdatedEvent otherwise, using the id that the save returns. It
    /// does not take _saveGate itself; the callers in this class already hold it.
    /// </summary>
    public override async Task<Guid> SaveAsync(ProductionRun productionRun)
    {
        // Validate before saving
        var result = _productionRunValidator.Validate(productionRun);
        if (!result.IsValid)
            throw new Exception("Ciclo produção inválido: " + result.Reason);

        // Determine if this is a new entity or an update
        bool isNew = productionRun.Id == null;

        // isNew is read before this call, so the choice of event reflects the id as it was before
        // saving.
        var id = await _saveAsync(productionRun);

        // Raise the appropriate domain event
        if (isNew)
        {
            await _entityEventStore.Raise(new Shared.Events.Events.EntityCreatedEvent<ProductionRun, Guid>(id));
        }
        else
        {
            await _entityEventStore.Raise(new Shared.Events.Events.EntityUpdatedEvent<ProductionRun, Guid>(id));
        }

        return id;
    }
}
