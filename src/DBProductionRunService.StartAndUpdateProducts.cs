/*
 * Starts and edits the products of a production run, and syncs the batch links of a run supply.
 * Each public start or update call takes the static _saveGate and opens a transaction only when
 * the context has none. It then loads the run with ProductionRunUtil.Includes, wraps it in a
 * ProductionRunModel, requires an EggGrader, changes the model and saves the model's entity once
 * through SaveAsync. Any exception rolls back the transaction the call opened and is rethrown, and
 * the gate is released in finally, so these calls run one at a time across all instances in the
 * process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Common.Entities;
using Shared.Common.Exceptions;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Util;
using Shared.Common.ValueObjects;
using Shared.DB.Interfaces;

namespace Shared.DB.Services
{
    public partial class DBProductionRunService : DBBaseEntityService<ProductionRun>, IProductionRunService
    {
        /// <summary>
        /// Static, so this one gate with a count of one is shared by every DBProductionRunService
        /// in the process; a second caller waits in WaitAsync until the first one releases it.
        /// </summary>
        private static readonly SemaphoreSlim _saveGate = new(1, 1);

        /// <summary>
        /// Makes the stored batches of one supply match the given list: an item without Id is
        /// added, an item with Id is updated, and a stored row whose Id is absent from the list is
        /// deleted. Example: stored A and B, given A (with Id) and a new C, gives delete B, add C,
        /// update A.
        /// </summary>
        private async Task SyncProductionRunSupplyBatchesAsync(ProductionRunSupply productionRunSupply, List<ProductionRunSupplyBatch> productionRunSupplyBatches)
        {
            // productionRunSupply.Id must have a value; reading Value of an empty nullable throws
            // InvalidOperationException before any row is touched.
            var recordsInDatabase = await _productionRunSupplyBatchRepository.GetByAsync(prsb => prsb.ProductionRunSupplyId, productionRunSupply.Id!.Value);
            var recordsToAdd = productionRunSupplyBatches.Where(ps => !ps.Id.HasValue).ToList();
            var recordsToUpdate = productionRunSupplyBatches.Where(ps => ps.Id.HasValue).ToList();
            // Stored Ids are compared only against given items that already have an Id, so an
            // empty list deletes every stored batch of this supply.
            var recordsToDelete = recordsInDatabase.ExceptBy(recordsToUpdate.Select(cps => cps.Id), ps => ps.Id).ToList();

            foreach (var record in recordsToDelete)
            {
                await _productionRunSupplyBatchRepository.DeleteAsync(record);
            }

            foreach (var record in recordsToAdd)
            {
                // The supply Id is always set from productionRunSupply, overwriting whatever value
                // the item carried.
                record.ProductionRunSupplyId = productionRunSupply.Id;

                await SaveProductionRunSupplyBatchAsync(record);
            }

            foreach (var record in recordsToUpdate)
            {
                record.ProductionRunSupplyId = productionRunSupply.Id;

                await SaveProductionRunSupplyBatchAsync(record);
            }
        }

        public async Task SaveProductionRunSupplyBatchAsync(ProductionRunSupplyBatch productionRunSupplyBatch)
        {
            // A batch without ProductionBatchId is rejected before any repository call, for both
            // insert and update.
            if (!productionRunSupplyBatch.ProductionBatchId.HasValue)
                throw new Exception("Produção sem ProductionBatchId");

            // Presence of Id decides the path: no Id means insert, an Id means update of the
            // existing row.
            if (!productionRunSupplyBatch.Id.HasValue)
            {
                await _productionRunSupplyBatchRepository.AddAsync(productionRunSupplyBatch);
            }
            else
            {
                await _productionRunSupplyBatchRepository.UpdateAsync(productionRunSupplyBatch);
            }
        }

        public async Task StartAllProductsAsync(Guid productionRunId)
        {
            // Waits on the shared gate before any database work; the outer try/finally releases it
            // on every path, including exceptions.
            await _saveGate.WaitAsync();

            try
            {
                // A transaction is begun only when the context has none; when a caller already
                // holds one, transaction stays null and commit or rollback is left to that caller.
                using var transaction =
                    _dbContext.Database.CurrentTransaction == null
                        ? await _dbContext.Database.BeginTransactionAsync()
                        : null;

                try
                {
                    // Loads the run with the related data listed in ProductionRunUtil.Includes; a
                    // missing run throws ProductionRunNotFoundException.
                    var productionRunEntity = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes) ?? throw new ProductionRunNotFoundException("ProductionRun not found.");

                    var productionRunModel = new ProductionRunModel(productionRunEntity);

                    if (productionRunModel.EggGrader == null)
                        throw new EggGraderNotFoundException("EggGrader not found.");

                    // All production states are read once and passed to every
                    // StartProductionCoreAsync call instead of being fetched per product.
                    var productionStates = await _productionStateRepository.GetAllAsync();

                    // Only active products are started; ToList takes a snapshot of them before the
                    // loop.
                    var productionRunProducts = productionRunModel.ActiveProductionRunProducts.ToList();

                    foreach (var productionRunProduct in productionRunProducts)
                    {
                        if (productionRunProduct == null)
                            throw new Exception("Produto não encontrado");

                        // One product that cannot start writes its name and state code to the
                        // console and throws, so with a transaction opened here no product of the
                        // run is saved as started.
                        if (!productionRunProduct.CanStart)
                        {
                            Console.WriteLine(productionRunProduct.Product?.Name + " - State: " + productionRunProduct.ProductionState?.Code);

                            throw new Exception("Não é possível iniciar este produto");
                        }

                        await StartProductionCoreAsync(productionRunProduct, productionStates);
                    }

                    // The run entity is saved once, after every product has been started, not once
                    // per product.
                    await SaveAsync(productionRunModel.GetEntity());

                    if (transaction != null)
                        await transaction.CommitAsync();
                }
                catch
                {
                    if (transaction != null)
                        await transaction.RollbackAsync();

                    // Rethrows the original exception after rollback so callers see the real
                    // failure.
                    throw;
                }
            }
            finally
            {
                _saveGate.Release();
            }
        }

        public async Task StartProductAsync(Guid productionRunId, Guid productionRunProductId)
        {
            await _saveGate.WaitAsync();

            try
            {
                using var transaction =
                    _dbContext.Database.CurrentTransaction == null
                        ? await _dbContext.Database.BeginTransactionAsync()
                        : null;

                try
                {
                    var productionRunEntity = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes) ?? throw new ProductionRunNotFoundException("ProductionRun not found.");

                    var productionRunModel = new ProductionRunModel(productionRunEntity);

                    if (productionRunModel.EggGrader == null)
                        throw new EggGraderNotFoundException("EggGrader not found.");

                    // Searches all ProductionRunProducts, not only the active ones used by
                    // StartAllProductsAsync.
                    var productionRunProduct = productionRunModel.ProductionRunProducts.FirstOrDefault(x => x.Id == productionRunProductId);
                    
                    if (productionRunProduct == null)
                        throw new Exception("Produto não encontrado");

                    if (!productionRunProduct.CanStart)
                        throw new Exception("Não é possível iniciar este produto");

                    // States are read after the checks, so a missing or unstartable product fails
                    // without this query.
                    var productionStates = await _productionStateRepository.GetAllAsync();

                    await StartProductionCoreAsync(productionRunProduct, productionStates);

                    await SaveAsync(productionRunModel.GetEntity());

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

        public async Task UpdateProductAsync(Guid productionRunId, ProductionRunProduct updatedProductionRunProduct)
        {
            await _saveGate.WaitAsync();

            try
            {
                using var transaction =
                    _dbContext.Database.CurrentTransaction == null
                        ? await _dbContext.Database.BeginTransactionAsync()
                        : null;

                try
                {
                    var productionRunEntity = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes) ?? throw new ProductionRunNotFoundException("ProductionRun not found.");

                    var productionRunModel = new ProductionRunModel(productionRunEntity);

                    if (productionRunModel.EggGrader == null)
                        throw new EggGraderNotFoundException("EggGrader not found.");

                    // The product to update must already belong to the run; otherwise
                    // ProductionRunProductNotFoundException is thrown.
                    var currentProductionRunProduct = productionRunModel.ProductionRunProducts.FirstOrDefault(x => x.Id == updatedProductionRunProduct.Id) ?? throw new ProductionRunProductNotFoundException("ProductionRunProduct not found.");

                    var newProductionRunProduct = new ProductionRunProductModel(updatedProductionRunProduct, productionRunModel);

                    // The old model is removed and a model built from the update and the run is
                    // added in its place.
                    productionRunModel.ProductionRunProducts.Remove(currentProductionRunProduct);
                    productionRunModel.ProductionRunProducts.Add(newProductionRunProduct);

                    // Lane and packaging handling applies only when the new state code is exactly
                    // "inProgress".
                    if (newProductionRunProduct.ProductionState.Code == "inProgress")
                    {
                        // Lanes are compared as sets, so order and repeats do not count: [1,2] and
                        // [2,1] are equal and skip AdjustOtherProductionsLanes.
                        if (!currentProductionRunProduct.Lanes.ToHashSet().SetEquals(newProductionRunProduct.Lanes.ToHashSet()))
                        {
                            await AdjustOtherProductionsLanes(newProductionRunProduct);
                        }
                        else
                        {
                            // With unchanged lanes and both packagings present, a different
                            // packaging Id moves the requested packaging into NextProductPackaging
                            // on updatedProductionRunProduct and puts the current one back as
                            // ProductPackaging.
                            if (currentProductionRunProduct.ProductPackaging != null && updatedProductionRunProduct.ProductPackaging != null)
                            {
                                if (currentProductionRunProduct.ProductPackaging.Id != updatedProductionRunProduct.ProductPackaging.Id)
                                {
                                    updatedProductionRunProduct.NextProductPackaging = updatedProductionRunProduct.ProductPackaging;
                                    updatedProductionRunProduct.ProductPackaging = currentProductionRunProduct.ProductPackaging;
                                }
                            }

                            // A NextProductPackaging whose Id equals that of ProductPackaging is
                            // cleared, so the next packaging is never left set to the one already
                            // in use.
                            if (updatedProductionRunProduct.NextProductPackaging != null && updatedProductionRunProduct.ProductPackaging != null)
                                if (updatedProductionRunProduct.NextProductPackaging.Id == updatedProductionRunProduct.ProductPackaging.Id)
                                    updatedProductionRunProduct.NextProductPackaging = null;
                        }
                    }

                    await SaveAsync(productionRunModel.GetEntity());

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
    }
}
