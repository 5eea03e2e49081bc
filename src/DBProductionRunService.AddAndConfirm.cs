/*
 * Adds products, supplies and stock replenishments to a production run, changes a batch's trade
 * lot code, sets a batch's confirmation flags, and confirms boxes. Each method that takes
 * `_saveGate` awaits it first and releases it in `finally`, so the gate is handed back even when
 * the body throws. Most of these methods load the run with `ProductionRunUtil.Includes`, wrap it
 * in a `ProductionRunModel`, change the model, and write it back with `SaveAsync(GetEntity())`.
 * Batch-level changes are written through `_productionBatchRepository` instead. The three box
 * methods pass a box-producing callback to `ConfirmBoxCoreAsync`, each with its own rule for the
 * box code.
 */
namespace Shared.DB.Services;

using System.Threading.Tasks;
using Shared.Common.Entities;
using Shared.Common.Exceptions;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Services;
using Shared.Common.Util;
using Shared.DB.Interfaces;

public partial class DBProductionRunService : DBBaseEntityService<ProductionRun>, IProductionRunService
{
    #region Public methods

    /// <summary>
    /// Links the new product to the run's one active production batch when the product has lanes
    /// and its active supplies have one. The batch comes from active supplies that hold an active
    /// batch, with duplicates removed by Id. For example, two active supplies sharing batch B give
    /// one batch, which is linked. If none of the supplies has one, the product is added without a
    /// batch link.
    /// </summary>
    public async Task AddProductAsync(Guid productionRunId, ProductionRunProduct newProductionRunProduct)
    {
        await _saveGate.WaitAsync();

        try
        {
            // A transaction is opened only when none is in progress; otherwise `transaction` is
            // null and the caller's transaction decides commit or rollback. The same pattern
            // recurs in the methods below.
            await using var transaction = _dbContext.Database.CurrentTransaction is null
                ? await _dbContext.Database.BeginTransactionAsync()
                : null;

            try
            {
                ProductionRunModel productionRunModel = new(await FindByIdAsync(productionRunId, ProductionRunUtil.Includes) ?? throw new ProductionRunNotFoundException("ProductionRun not found."));

                if (productionRunModel.EggGrader is null)
                {
                    throw new EggGraderNotFoundException("EggGrader not found.");
                }

                ProductionRunProductModel productModel = new(newProductionRunProduct, productionRunModel);

                // Products without lanes skip every supply and batch check and are added directly.
                if (productModel.Lanes.Count > 0)
                {
                    List<ProductionRunSupplyModel> productionRunSupplies = productionRunModel.GetSuppliesForProduct(productModel);

                    if (productionRunSupplies.Count == 0)
                    {
                        // A product with lanes needs at least one supply that
                        // `GetSuppliesForProduct` matches to it.
                        throw new Exception("Configurar Fornecimento primeiro");
                    }

                    List<ProductionBatchModel> productionBatchModels = [.. productionRunSupplies.Where(x => x.IsActive)
                                                                                                .Where(x => x.ActiveProductionBatch is not null)
                                                                                                .Select(x => x.ActiveProductionBatch)
                                                                                                .DistinctBy(x => x.Id)];

                    if (productionBatchModels.Count > 0)
                    {
                        // Two or more distinct active batches across the product's supplies are
                        // rejected, since the product link records a single `ProductionBatchId`.
                        if (productionBatchModels.Count > 1)
                        {
                            throw new Exception("Erro interno - mais do que um Lote de Produção");
                        }

                        ProductionBatchModel productionBatchModel = productionBatchModels.First();

                        ProductionRunProductBatch productionRunProductBatch = new()
                        {
                            ProductionBatchId = productionBatchModel.Id
                        };

                        productModel.ProductionRunProductBatches.Add(new ProductionRunProductBatchModel(productionRunProductBatch, productModel));
                    }
                }

                productionRunModel.ProductionRunProducts.Add(productModel);

                // The product reaches the database only here, saved as part of the whole run
                // entity.
                await SaveAsync(productionRunModel.GetEntity());

                if (transaction is not null)
                {
                    await transaction.CommitAsync();
                }
            }
            catch
            {
                if (transaction is not null)
                {
                    await transaction.RollbackAsync();
                }

                throw;
            }
        }
        finally
        {
            _saveGate.Release();
        }
    }
    /// <summary>
    /// Books a stock movement into the run's origin location for the product named in
    /// `stockLevelReference`. The movement is allowed only when the product has a pending
    /// replenishment computed for this run. Raw-egg products must also match the run's supplies on
    /// producer and lay date.
    /// </summary>
    public async Task AddReplenishmentAsync(Guid productionRunId, Shared.Common.ValueObjects.StockLevelReference stockLevelReference, decimal quantity)
    {
        await _saveGate.WaitAsync();

        try
        {
            using var transaction = _dbContext.Database.CurrentTransaction is null
                ? await _dbContext.Database.BeginTransactionAsync()
                : null;

            try
            {
                // Checked before any database read, so a reference without a handling unit fails
                // without loading the run.
                if (stockLevelReference.HandlingUnitId is null)
                {
                    throw new Exception("HandlingUnitId cannot be null.");
                }

                ProductionRun productionRun = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes) ?? throw new ProductionRunNotFoundException("ProductionRun not found.");

                ProductionRunModel productionRunModel = new(productionRun);

                List<ProductionReplenishmentModel> replenishments = await _productionReplenishmentService.CalculateReplenishmentsAsync(productionRunModel, null, true, false, false);

                // Only the first replenishment whose product Id equals the reference's `ProductId`
                // is used.
                ProductionReplenishmentModel replenishment = replenishments.FirstOrDefault(r => r.Product.Id == stockLevelReference.ProductId)
                    ?? throw new Exception("Nenhum abastecimento encontrado para o produto.");

                Product product = await _productService.FindByIdAsync((Guid)replenishment.Product.Id, ProductUtil.MinimalIncludes) ?? throw new Exception("Produto não encontrado");

                // Other product types go straight to document creation with no lot, producer or
                // lay-date checks.
                if (product.ProductType.Code == "rawegg") // Nothing to check for regular products (at this point)
                {
                    if (stockLevelReference.LotId is null)
                    {
                        throw new Exception("stockLevel.Lot null");
                    }

                    Lot lot = await _lotService.FindByIdAsync(stockLevelReference.LotId.Value) ?? throw new Exception("Lote não encontrado");

                    // The replenishment carries the Ids of the supplies it was computed from. Only
                    // those supplies take part in the producer and lay-date checks.
                    HashSet<Guid> relevantSupplyIds = replenishment.ProductionRunSupplyIds;

                    if (relevantSupplyIds.Count == 0)
                    {
                        throw new Exception("Erro interno - relevantSupplyIds.Count == 0");
                    }

                    List<ProductionRunSupplyModel> relevantSupplies = [.. productionRunModel.ProductionRunSupplies.Where(x => relevantSupplyIds.Contains(x.Id!.Value))];

                    if (relevantSupplies.Count == 0)
                    {
                        throw new Exception("Erro interno - relevantSupplies.Count == 0");
                    }

                    // All relevant supplies must share exactly one producer site code. For
                    // example, supplies from sites "A" and "A" pass, while "A" and "B" fail with
                    // the "> 1" case.
                    List<string> eggProducerCodes = [.. relevantSupplies.Select(s => s.EggProducerSite.Code).Distinct()];

                    if (eggProducerCodes.Count == 0)
                    {
                        throw new Exception("Erro interno - eggProducerCodes.Count == 0");
                    }
                    else if (eggProducerCodes.Count > 1)
                    {
                        throw new Exception("Erro interno - eggProducerCodes.Count > 0");
                    }

                    string eggProducerCode = eggProducerCodes.First();
                    // `Min` over a nullable selector skips null lay dates and returns null only
                    // when every relevant supply has none. In that case, or when the lot has no
                    // lay date, the date check below is skipped.
                    DateTime? minimumLayDate = relevantSupplies.Min(s => s.LayDate);

                    // A lot laid earlier than the earliest supply lay date is refused; the same
                    // day or later passes.
                    if (lot.LayDate is not null && minimumLayDate is not null && lot.LayDate < minimumLayDate)
                    {
                        throw new Exception("A data de postura não pode ser anterior à data de postura definida para esta produção");
                    }

                    if (eggProducerCode != lot.EggProducerCode)
                    {
                        throw new Exception("O produtor não pode ser diferente do definido para esta produção");
                    }
                }

                // The series is deduced from the run's egg grader. The movement document uses
                // `sourceIsVirtual: true`, with the run's origin location as the other end.
                // `EggGraderId` and `OriginLocation.Id` are cast without a check, so both must be
                // set on the run.
                Series productionSeries = await DeduceProductionSeriesAsync((Guid)productionRunModel.EggGraderId!); var document = await _stockMovementHelperService.CreateMSDocumentAsync(productionSeries, stockLevelReference, quantity, (Guid)productionRunModel.OriginLocation!.Id!, sourceIsVirtual: true);
                // The document is saved before the run. Both writes share the transaction, so a
                // failure in either undoes the pair when this method owns the transaction.
                await _documentService.SaveDocumentAsync(document);

                // The run is saved again after the document, although this method makes no changes
                // to the run model itself.
                await SaveAsync(productionRunModel.GetEntity());

                if (transaction is not null)
                {
                    await transaction.CommitAsync();
                }
            }
            catch
            {
                if (transaction is not null)
                {
                    await transaction.RollbackAsync();
                }

                throw;
            }
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>
    /// Adds a supply to the run after clearing `IsNext` on every existing supply whose status code
    /// is "active". Supplies with any other status keep their `IsNext` value. The new supply keeps
    /// whatever `IsNext` value the caller set on it.
    /// </summary>
    public async Task AddSupplyAsync(Guid productionRunId, ProductionRunSupply newProductionRunSupply)
    {
        await _saveGate.WaitAsync();

        try
        {
            using var transaction = _dbContext.Database.CurrentTransaction is null
                ? await _dbContext.Database.BeginTransactionAsync()
                : null;

            try
            {
                ProductionRun productionRun = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes) ?? throw new ProductionRunNotFoundException("ProductionRun not found.");

                ProductionRunModel productionRunModel = new(productionRun);

                foreach (ProductionRunSupplyModel existingProductionRunSupplyModel in productionRunModel.ProductionRunSupplies)
                {
                    if (existingProductionRunSupplyModel.ProductionRunSupplyStatus.Code == "active")
                    {
                        existingProductionRunSupplyModel.IsNext = false;
                    }
                }

                // The new supply is added after the loop, so the clearing above never touches it.
                productionRunModel.ProductionRunSupplies.Add(new ProductionRunSupplyModel(newProductionRunSupply, productionRunModel));

                await SaveAsync(productionRunModel.GetEntity());

                if (transaction is not null)
                {
                    await transaction.CommitAsync();
                }
            }
            catch
            {
                if (transaction is not null)
                {
                    await transaction.RollbackAsync();
                }

                throw;
            }
        }
        finally
        {
            _saveGate.Release();
        }
    }
    /// <summary>
    /// Replaces a production batch's trade lot code. The batch must belong to the loaded run, and
    /// its model must still report `CanChangeTradeLotCode`. The error text ties that flag to boxes
    /// already labelled or confirmed.
    /// </summary>
    public async Task ChangeBatchTradeLotCodeAsync(Guid productionRunId, Guid productionBatchId, string newTradeLotCode)
    {
        await _saveGate.WaitAsync();

        try
        {
            using var transaction = _dbContext.Database.CurrentTransaction is null
                ? await _dbContext.Database.BeginTransactionAsync()
                : null;

            try
            {
                ProductionRunModel productionRunModel = new(await FindByIdAsync(productionRunId, ProductionRunUtil.Includes) ?? throw new ProductionRunNotFoundException("ProductionRun not found."));

                // The egg grader is required here even though the rest of this method doesn't read
                // it.
                if (productionRunModel.EggGrader is null)
                {
                    throw new EggGraderNotFoundException("EggGrader not found.");
                }

                ProductionBatchModel productionBatchModel = productionRunModel.ProductionBatches.FirstOrDefault(x => x.Id == productionBatchId) ?? throw new Exception("Lote de Produção não encontrado");

                if (!productionBatchModel.CanChangeTradeLotCode)
                {
                    throw new Exception("Já foram etiquetadas ou confirmadas caixas");
                }

                // Set the NEW TradeLotCode
                productionBatchModel.TradeLotCode = newTradeLotCode;

                // Only the batch entity is written, through the batch repository; the run itself
                // is not saved.
                await _productionBatchRepository.UpdateAsync(productionBatchModel.GetEntity());

                if (transaction is not null)
                {
                    await transaction.CommitAsync();
                }
            }
            catch
            {
                if (transaction is not null)
                {
                    await transaction.RollbackAsync();
                }

                throw;
            }
        }
        finally
        {
            _saveGate.Release();
        }
    }
    /// <summary>
    /// Sets `ByproductsConfirmed` on one batch of the run. A batch Id outside the run, or a run
    /// with a null batch collection, raises `ProductionRunNotFoundException` with the message
    /// "ProductionBatch not found.".
    /// </summary>
    public async Task ConfirmBatchByproductsAsync(Guid productionRunId, Guid productionBatchId)
    {
        await _saveGate.WaitAsync();

        try
        {
            // Unlike the add methods, this always begins its own transaction rather than joining
            // one already in progress. Commit and rollback are therefore unconditional.
            using var transaction = await _dbContext.Database.BeginTransactionAsync();

            try
            {
                ProductionRun productionRun = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes) ?? throw new ProductionRunNotFoundException("ProductionRun not found.");

                ProductionBatch productionBatch = productionRun.ProductionBatches?.FirstOrDefault(pb => pb.Id == productionBatchId) ?? throw new ProductionRunNotFoundException("ProductionBatch not found.");

                productionBatch.ByproductsConfirmed = true;

                await _productionBatchRepository.UpdateAsync(productionBatch);

                await transaction.CommitAsync();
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
    /// Same steps as the byproduct confirmation, but sets `FinishedGoodsConfirmed` on the batch.
    /// </summary>
    public async Task ConfirmBatchFinishedProductsAsync(Guid productionRunId, Guid productionBatchId)
    {
        await _saveGate.WaitAsync();

        try
        {
            using var transaction = await _dbContext.Database.BeginTransactionAsync();

            try
            {
                ProductionRun productionRun = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes) ?? throw new ProductionRunNotFoundException("ProductionRun not found.");

                ProductionBatch productionBatch = productionRun.ProductionBatches?.FirstOrDefault(pb => pb.Id == productionBatchId) ?? throw new ProductionRunNotFoundException("ProductionBatch not found.");

                productionBatch.FinishedGoodsConfirmed = true;

                await _productionBatchRepository.UpdateAsync(productionBatch);

                await transaction.CommitAsync();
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
    /// Confirms a scanned box for the egg grader's unfinished run and the batch found by batch
    /// code, and returns the run's Id. The batch is looked up by code alone, through the
    /// repository, rather than among the run's own batches. Neither lookup here takes `_saveGate`.
    /// </summary>
    public async Task<Guid> ConfirmBoxAsync(Guid eggGraderId, string productionBatchCode, string gtin, string boxCode)
    {
        ProductionRun? productionRun = await FindUnfinishedByEggGraderIdAsync(eggGraderId) ?? throw new ProductionRunNotFoundException("ProductionRun not found.");

        ProductionBatch productionBatch = await _productionBatchRepository.FindByAsync(p => p.BatchCode, productionBatchCode) ?? throw new ProductionRunNotFoundException("Production Batch not found.");

        await ConfirmBoxCoreAsync((Guid)productionRun.Id!, (Guid)productionBatch.Id!, gtin, productionRunProductBatch =>
        {
            // Box codes are looked up only among boxes already loaded for this product batch. A box
            // already there (labelled earlier or confirmed before) is handed back, not added again.
            ProductionRunBoxModel? productionRunBoxModel = productionRunProductBatch.ProductionRunBoxes.FirstOrDefault(prb => prb.BoxCode == boxCode); // Should be unique in context

            // Returning the box already on record keeps a repeated scan of the same code from
            // adding a second box.
            if (productionRunBoxModel is not null)
            {
                return Task.FromResult(productionRunBoxModel);
            }

            ProductionRunBox productionRunBox = new()
            {
                BoxCode = boxCode
            };

            productionRunBoxModel = new ProductionRunBoxModel(productionRunBox, productionRunProductBatch);

            productionRunProductBatch.ProductionRunBoxes.Add(productionRunBoxModel);

            return Task.FromResult(productionRunBoxModel);
        });

        return (Guid)productionRun.Id!;
    }
    /// <summary>
    /// Confirms a box with a generated manual code flagged `IsManual`, and returns the string
    /// produced by `ConfirmBoxCoreAsync`.
    /// </summary>
    public async Task<string> ConfirmBoxManualAsync(Guid productionRunId, Guid productionBatchId, string gtin)
    {
        return await ConfirmBoxCoreAsync(productionRunId, productionBatchId, gtin, async (productionRunProductBatch) =>
        {
            // The code comes from the box repository, not from the caller. A generated code
            // already present in this product batch aborts with "Box already exists" rather than
            // reusing that box.
            string boxCode = await _productionRunBoxRepository.GetNextManualBoxCodeAsync();

            ProductionRunBoxModel? existingProductionRunBox = productionRunProductBatch.ProductionRunBoxes.FirstOrDefault(prb => prb.BoxCode == boxCode);

            if (existingProductionRunBox is not null)
            {
                throw new Exception("Box already exists");
            }

            ProductionRunBox productionRunBox = new()
            {
                BoxCode = boxCode,
                IsManual = true
            };

            ProductionRunBoxModel productionRunBoxModel = new(productionRunBox, productionRunProductBatch);

            productionRunProductBatch.ProductionRunBoxes.Add(productionRunBoxModel);

            return productionRunBoxModel;
        });
    }
    /// <summary>
    /// Same as the manual path but draws codes from the simulated sequence and leaves `IsManual`
    /// unset. A code already present in the product batch likewise raises "Box already exists".
    /// </summary>
    public async Task<string> ConfirmBoxSimulatedAsync(Guid productionRunId, Guid productionBatchId, string gtin)
    {
        return await ConfirmBoxCoreAsync(productionRunId, productionBatchId, gtin, async (productionRunProductBatch) =>
        {
            string boxCode = await _productionRunBoxRepository.GetNextSimulatedBoxCodeAsync();

            ProductionRunBoxModel? existingProductionRunBox = productionRunProductBatch.ProductionRunBoxes.FirstOrDefault(prb => prb.BoxCode == boxCode);

            if (existingProductionRunBox is not null)
            {
                throw new Exception("Box already exists");
            }

            ProductionRunBox productionRunBox = new()
            {
                BoxCode = boxCode
            };

            ProductionRunBoxModel productionRunBoxModel = new(productionRunBox, productionRunProductBatch);

            productionRunProductBatch.ProductionRunBoxes.Add(productionRunBoxModel);

            return productionRunBoxModel;
        });
    }

    #endregion
}
