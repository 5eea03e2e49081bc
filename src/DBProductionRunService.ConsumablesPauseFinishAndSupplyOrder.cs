/*
 * Records production run changes: it recalculates consumable usage on a production batch document,
 * marks run products finished or paused, reports whether an egg grader is busy, and reorders
 * supplies. Each public method that changes data does the same steps. It waits on _saveGate, opens
 * a transaction only when none is active, and loads the run with ProductionRunUtil.Includes into a
 * ProductionRunModel. It then changes the model, saves it with SaveAsync and commits. Any
 * exception rolls back the transaction the method opened and is rethrown, and the gate is always
 * released. RecalculateConsumables only changes the in-memory document model and saves nothing; it
 * uses the two GetOrCreate helpers to find or add lines and allocations.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.Exceptions;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Util;
using Shared.DB.Interfaces;

namespace Shared.DB.Services;

public partial class DBProductionRunService : DBBaseEntityService<ProductionRun>, IProductionRunService
{
    /// <summary>
    /// For each consumable on each grader equipment, it finds stock at that equipment's track
    /// location and adds one allocation per output lot, worth the output allocation quantity
    /// divided by 1000. For example, an output allocation of 3000 adds 3. Amounts are added to any
    /// matching allocation already on the line rather than replacing it.
    /// </summary>
    private async Task RecalculateConsumables(ProductionRunModel productionRunModel, ProductionBatchModel productionBatch, DocumentModel productionBatchDocumentModel)
    {
        // Every new allocation is given this location as its destination, so a missing production
        // location stops the whole recalculation.
        var productionLocation = await _locationService.FindByIdAsync(Location.ProductionId)
                                 ?? throw new Exception("productionLocation is null");
        // Allocations on the consumption lines supply the output lots and quantities that
        // consumable amounts are scaled from.
        var consumablesDocLines = productionBatchDocumentModel.DocumentLines
            .Where(dl => dl.DocumentLineType == DocumentLineType.ProductionBatchConsumptionDocumentLine)
            .ToList();

        var finishedProductLineAllocations = consumablesDocLines
            .SelectMany(x => x.DocumentLineAllocations).ToList();

        // EggGrader.Id must be set here; the Value access throws on a null id.
        var trackLocations = await _locationService
            .GetVirtualForEggGraderAsync(productionRunModel.EggGrader.Id!.Value);

        // Expired and zero-quantity stock is left out, and virtual locations must be included
        // because the track locations are virtual.
        var stockLevels = await _inventoryService.GetStockLevelsAsync(filter: new InventoryFilter
        {
            LocationIds = trackLocations.Select(x => x.Id!.Value).ToList(),
            IncludeVirtual = true
        }, enforceNonExpired: true, enforceNonZeroQuantity: true);

        foreach (var equipment in productionRunModel.EggGrader.EggGraderEquipments)
        {
            // First throws if the grader has no virtual location for this equipment's track
            // number.
            var trackLocation = trackLocations.First(tl => tl.EggGraderTrackNum == equipment.EggGraderTrack);
            foreach (var consumable in equipment.EggGraderEquipmentConsumables)
            {
                var product = await _productService.FindByIdAsync(consumable.Product.Id!.Value, ProductUtil.MinimalIncludes);

                // The line is fetched or created before the stock check, so a consumable with no
                // stock still ends up with a line on the document.
                var consumableLine = GetOrCreateConsumableLine(productionBatchDocumentModel, product, consumable.UOM);

                // Only the first matching stock level is used, so its lot goes on every allocation
                // for this consumable.
                var stockLevel = stockLevels
                    .FirstOrDefault(x => x.Product.Id == consumable.Product.Id &&
                                         x.Location.Id == trackLocation.Id);

                if (stockLevel == null) continue;

                foreach (var outputAllocation in finishedProductLineAllocations)
                    GetOrCreateConsumableAllocation(
                        consumableLine,
                        product,
                        productionBatch,
                        trackLocation,
                        productionLocation,
                        stockLevel.Lot,
                        outputAllocation.Lot).Quantity += outputAllocation.Quantity / 1000;

                // Runs once per consumable, after all of its allocations have been updated.
                consumableLine.RecalculateQuantity();
            }
        }
    }

    /// <summary>
    /// Matches an existing line by product only, so an existing line is returned even if its UOM
    /// differs from the one requested.
    /// </summary>
    private static DocumentLineModel GetOrCreateConsumableLine(DocumentModel productionBatchDocument, Product product, UOM uom)
    {
        var consumableLine = productionBatchDocument
            .DocumentLines
            .Where(dl => dl.DocumentLineType == DocumentLineType.ProductionBatchConsumableDocumentLine)
            .FirstOrDefault(cl => cl.Product?.Id == product.Id);

        if (consumableLine != null) return consumableLine;

        consumableLine = new DocumentLineModel(new DocumentLine
        {
            Product = product,
            ProductId = product.Id,
            DocumentLineType = DocumentLineType.ProductionBatchConsumableDocumentLine,
            OrderedQuantity = 0,
            Quantity = 0,
            DocumentId = productionBatchDocument.Id!.Value
        });
        // First throws if the requested UOM is not among the new line's UomOptions. The document's
        // Id must also be set for the DocumentId assignment above.
        consumableLine.SelectedUomOption = consumableLine.UomOptions.First(u => u.Uom.Id == uom.Id);
        // Adding the line to the document lets later consumables for the same product in this
        // recalculation find it instead of creating a duplicate.
        productionBatchDocument.DocumentLines.Add(consumableLine);

        return consumableLine;
    }

    /// <summary>
    /// An allocation is identified by source lot, output lot, product and production batch. A null
    /// lot matches only allocations whose LotId is also null.
    /// </summary>
    private static DocumentLineAllocationModel GetOrCreateConsumableAllocation(
        DocumentLineModel consumableLine,
        Product product,
        ProductionBatchModel currentProductionBatch,
        Location eggGraderTrackLocation,
        Location productionLocation,
        Lot? lot,
        Lot outputLot)
    {
        var existing = consumableLine.DocumentLineAllocations.FirstOrDefault(dla =>
            dla.LotId == lot?.Id &&
            dla.OutputLotId == outputLot.Id &&
            dla.ProductId == product.Id &&
            dla.ProductionBatch.Id == currentProductionBatch.Id);

        if (existing != null) return existing;

        var consumableLineAllocationModel = new DocumentLineAllocationModel(new DocumentLineAllocation
        {
            DocumentLineId = consumableLine.Id,
            Product = product,
            ProductId = product.Id,
            Quantity = 0,
            Lot = lot,
            LotId = lot?.Id,
            OutputLot = outputLot,
            OutputLotId = outputLot.Id,
            OriginLocation = eggGraderTrackLocation,
            DestinationLocation = productionLocation,
            ProductionBatch = currentProductionBatch.GetEntity()
        });
        // The allocation uses the product's own UOM, while its line uses the UOM configured on the
        // consumable. First throws if that UOM is not an option.
        consumableLineAllocationModel.SelectedUomOption = consumableLineAllocationModel.UomOptions
            .First(u => u.Uom.Id == product.UOM!.Id);

        consumableLine.DocumentLineAllocations.Add(consumableLineAllocationModel);

        return consumableLineAllocationModel;
    }

    /// <summary>
    /// Moves one run product to the "finished" state and saves the run.
    /// </summary>
    public async Task FinishProductAsync(Guid productionRunId, Guid productionRunProductId)
    {
        await _saveGate.WaitAsync();
        try
        {
            // When a caller already has a transaction open, none is created here, and commit or
            // rollback is left to that caller. Disposing a null reference with using does nothing.
            using var transaction = _dbContext.Database.CurrentTransaction is null ? await _dbContext.Database.BeginTransactionAsync() : null;

            try
            {
                var productionRun = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes) ??
                                         throw new ProductionRunNotFoundException("ProductionRun not found.");

                var productionRunModel = new ProductionRunModel(productionRun);

                var productionRunProduct = productionRunModel.ProductionRunProducts.FirstOrDefault(x => x.Id == productionRunProductId);

                // The grader is checked before the product, so a run with no grader fails even
                // when the product id is valid.
                if (productionRunModel.EggGrader == null) throw new EggGraderNotFoundException("EggGrader not found.");
                if (productionRunProduct == null) throw new Exception("Produto não encontrado");
                // Draft products cannot be finished; any other state, including paused, can.
                if (productionRunProduct.ProductionState.Code == "draft") throw new Exception("Produto em rascunho");
                
                var productionStates = await _productionStateRepository.GetAllAsync();
                
                // First throws if the state table has no "finished" code, which rolls back through
                // the catch below.
                productionRunProduct.ProductionState = productionStates.First(ps => ps.Code == "finished");

                await SaveAsync(productionRunModel.GetEntity());

                if (transaction != null) await transaction.CommitAsync();
            }
            catch
            {
                if (transaction != null) await transaction.RollbackAsync();
                // A bare throw rethrows the original exception with its stack trace after the
                // rollback.
                throw;
            }
        }
        finally
        {
            // Releasing the gate in finally frees it even when loading, validation or saving
            // throws.
            _saveGate.Release();
        }
    }

    /// <summary>
    /// Returns true when the grader has an unfinished run with active batches, current supplies or
    /// active products, checked in that order. It returns false when there is no such run or none
    /// of these are present. Each outcome except the final false writes a diagnostic line to the
    /// console.
    /// </summary>
    public async Task<bool> IsEggGraderCommittedAsync(Guid eggGraderId)
    {
        var productionRun = await FindUnfinishedByEggGraderIdAsync(eggGraderId, ProductionRunUtil.Includes);

        if (productionRun == null)
        {
            Console.WriteLine("IsEggGraderCommittedAsync - productionRun is null");
            return false;
        }

        var productionRunModel = new ProductionRunModel(productionRun);

        if (productionRunModel.ActiveProductionBatches.Count > 0)
        {
            Console.WriteLine("IsEggGraderCommittedAsync - productionRunModel.CurrentProductionBatches.Count > 0");
            return true;
        }

        if (productionRunModel.GetCurrentProductionRunSupplies().Count > 0)
        {
            Console.WriteLine(
                "IsEggGraderCommittedAsync - productionRunModel.GetCurrentProductionRunSupplies().Count > 0");

            return true;
        }

        if (productionRunModel.ActiveProductionRunProducts.Count > 0)
        {
            Console.WriteLine(
                "IsEggGraderCommittedAsync - productionRunModel.ActiveProductionRunProducts.Count > 0");

            return true;
        }

        return false;
    }

    /// <summary>
    /// Swaps the given supply with the one after it, among supplies with the same IsNext value. For
    /// example, with non-active A0, B1, C2 and B as the target: A stays 0, B is first set to 1,
    /// then C takes B's 1 and B gets 2, giving A0, C1, B2. A target that is last has nothing after
    /// it, so only renumbering happens.
    /// </summary>
    public async Task MoveSupplyDownAsync(Guid productionRunId, Guid productionRunSupplyId)
    {
        await _saveGate.WaitAsync();
        try
        {
            using var transaction = _dbContext.Database.CurrentTransaction is null ? await _dbContext.Database.BeginTransactionAsync() : null;

            try
            {
                var productionRun = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes) ??
                                         throw new ProductionRunNotFoundException("ProductionRun not found.");

                var productionRunModel = new ProductionRunModel(productionRun);

                var productionRunSupply = productionRunModel.ProductionRunSupplies.FirstOrDefault(x => x.Id == productionRunSupplyId) ?? throw new Exception("Fornecimento não encontrado");

                // OrderBy sorts the whole sequence when the loop starts, so SortOrder changes made
                // inside the loop do not reorder items still waiting to be visited.
                var supplies = productionRunModel.ProductionRunSupplies
                    .Where(prs => prs.IsNext == productionRunSupply.IsNext)
                    //Resupply production run supplies must be first in the list
                    .OrderBy(prs => prs.ProductionRunSupplyStatus?.Code == "active" ? 0 : 1)
                    .ThenBy(prs => prs.SortOrder);

                var newSortOrder = 0;
                ProductionRunSupplyModel? previousProductionRunSupply = null;
                foreach (var supply in supplies)
                {
                    // Active supplies are pinned to 0 without advancing newSortOrder or becoming
                    // the previous supply. The first non-active supply therefore also gets 0 and
                    // is never treated as following an active one.
                    if (supply.ProductionRunSupplyStatus?.Code == "active")
                    {
                        supply.SortOrder = 0;
                        //Lock the resupply current production run supply to 0
                        continue;
                    }

                    // If the next supply is the same as the previous production run supply, swap sort orders
                    // Else keep the sort order
                    if (previousProductionRunSupply is not null && previousProductionRunSupply == productionRunSupply)
                    {
                        supply.SortOrder = previousProductionRunSupply.SortOrder;
                        previousProductionRunSupply.SortOrder = newSortOrder;
                    }
                    else
                    {
                        supply.SortOrder = newSortOrder;
                    }
                    newSortOrder++;
                    previousProductionRunSupply = supply;
                }

                await SaveAsync(productionRunModel.GetEntity());

                if (transaction != null) await transaction.CommitAsync();
            }
            catch
            {
                if (transaction != null) await transaction.RollbackAsync();
                throw;
            }
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>
    /// Swaps the given supply with the one before it in its IsNext group. For example, with A0, B1,
    /// C2 and B as the target: A is set to 0, then B takes A's 0 and A gets 1, and C gets 2, giving
    /// B0, A1, C2. A target that is the first non-active supply has no previous supply and keeps
    /// its place.
    /// </summary>
    public async Task MoveSupplyUpAsync(Guid productionRunId, Guid productionRunSupplyId)
    {
        await _saveGate.WaitAsync();
        try
        {
            using var transaction = _dbContext.Database.CurrentTransaction is null ? await _dbContext.Database.BeginTransactionAsync() : null;

            try
            {
                var productionRun = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes) ??
                                         throw new ProductionRunNotFoundException("ProductionRun not found.");

                var productionRunModel = new ProductionRunModel(productionRun);

                var productionRunSupply = productionRunModel.ProductionRunSupplies.FirstOrDefault(x => x.Id == productionRunSupplyId) ?? throw new Exception("Fornecimento não encontrado");

                var supplies = productionRunModel.ProductionRunSupplies
                    .Where(prs => prs.IsNext == productionRunSupply.IsNext)
                    //Resupply production run supplies must be first in the list
                    .OrderBy(prs => prs.ProductionRunSupplyStatus?.Code == "active" ? 0 : 1)
                    .ThenBy(prs => prs.SortOrder);

                var newSortOrder = 0;
                ProductionRunSupplyModel? previousProductionRunSupply = null;
                foreach (var supply in supplies)
                {
                    // Same pinning as in MoveSupplyDownAsync: active supplies stay at 0 and do not
                    // count as the previous supply.
                    if (supply.ProductionRunSupplyStatus?.Code == "active")
                    {
                        supply.SortOrder = 0;
                        //Lock the resupply current production run supply to 0
                        continue;
                    }

                    // If the current supply is the target and has a previous supply, swap sort orders
                    // Else keep the sort order
                    if (supply == productionRunSupply && previousProductionRunSupply is not null)
                    {
                        supply.SortOrder = previousProductionRunSupply.SortOrder;
                        previousProductionRunSupply.SortOrder = newSortOrder;
                    }
                    else
                    {
                        supply.SortOrder = newSortOrder;
                    }
                    newSortOrder++;
                    previousProductionRunSupply = supply;
                }

                await SaveAsync(productionRunModel.GetEntity());

                if (transaction != null) await transaction.CommitAsync();
            }
            catch
            {
                if (transaction != null) await transaction.RollbackAsync();
                throw;
            }
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>
    /// Moves one run product to the "paused" state. Unlike finishing, there is no check on the
    /// current state, so a draft product can be paused.
    /// </summary>
    public async Task PauseProductAsync(Guid productionRunId, Guid productionRunProductId)
    {
        await _saveGate.WaitAsync();
        try
        {
            using var transaction = _dbContext.Database.CurrentTransaction is null ? await _dbContext.Database.BeginTransactionAsync() : null;
            try
            {
                var productionRun = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes) ??
                                         throw new ProductionRunNotFoundException("ProductionRun not found.");

                var productionRunModel = new ProductionRunModel(productionRun);

                if (productionRunModel.EggGrader == null) throw new EggGraderNotFoundException("EggGrader not found.");
                var productionRunProduct = productionRunModel.ProductionRunProducts.FirstOrDefault(x => x.Id == productionRunProductId) ?? throw new Exception("Produto não encontrado");
                
                var productionStates = await _productionStateRepository.GetAllAsync();
                // First throws if no "paused" state exists; the catch then rolls back any
                // transaction this method opened.
                productionRunProduct.ProductionState = productionStates.First(x => x.Code == "paused");
                
                await SaveAsync(productionRunModel.GetEntity());

                if (transaction != null) await transaction.CommitAsync();
            }
            catch
            {
                if (transaction != null) await transaction.RollbackAsync();
                throw;
            }
        }
        finally
        {
            // Always releases the gate so the next call waiting on it can proceed.
            _saveGate.Release();
        }
    }
}
