/*
 * Confirms packed boxes and activates egg supplies for a production run. Confirming a box finds
 * the active product by packaging GTIN and its current batch. It then stamps the box, allocates
 * the finished product, egg inputs and packing materials on the batch document, and raises the
 * produced counts. Activating a supply picks or creates the batch it feeds and closes any batch it
 * replaces. It also trims overlapping supplies. Both public paths wait on the shared _saveGate and
 * open a database transaction only when none is active. They commit after the final save, and on
 * any exception they roll back and rethrow.
 */
using Shared.Common;
using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.Exceptions;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Registries;
using Shared.Common.Services;
using Shared.Common.Util;
using Shared.Common.ValueObjects;
using Shared.DB.Interfaces;

namespace Shared.DB.Services;

public partial class DBProductionRunService : DBBaseEntityService<ProductionRun>, IProductionRunService
{
    /// <summary>
    /// Gets or creates the finished-product allocation line for the document.
    /// Ensures at most one Lot exists per (LotType.FinishedProduct, Product, PackingCenterLocation, ProductionDate)
    /// tuple — the Lot table enforces this with a unique constraint that would otherwise fail under concurrent
    /// confirmations (or a second replenishment after Lot deletion).
    /// </summary>
    private async Task<DocumentLineAllocationModel> GetOrCreateFinishedProductAllocation(
        DocumentModel document,
        DocumentLineModel finishedProductLine,
        Product product,
        BOM bom,
        ProductPackaging productPackaging,
        ProductionBatchModel productionBatch,
        Location productionLocation)
    {
        // Only the first allocation on the line is looked at; if one already exists it is returned
        // as is, and no lot lookup or creation happens.
        var finishedProductLineAlloc = finishedProductLine.DocumentLineAllocations.FirstOrDefault();
        if (finishedProductLineAlloc is null)
        {
            Lot? productionLot = null;

            // The batch's lot sequence number is part of the filter, so two batches of the same
            // product on the same date look up different lots.
            var lotFilter = new LotFilter
            {
                LotTypeIds = new List<Guid> { LotType.FinishedProductId },
                ProductId = product.Id,
                PackingCenterLocationId = productionBatch.PackingCenterLocation.Id,
                ProductionDate = document.Date,
                SequenceNumber = productionBatch.LotSequenceNumber,
            };
            // The includes load the trade lot and the product's egg-size mappings, so a lot found
            // here carries the same navigation data as a freshly reloaded one.
            var existingLots = await _lotService.GetAllAsync(null, lotFilter, new[] { "TradeLot", "Product", "Product.ProductEggSizeMappings", "Product.ProductEggSizeMappings.EggSize" });
            // Two or more matches break the one-lot-per-tuple rule, so it throws instead of
            // choosing one.
            if (existingLots.Count > 1)
            {
                throw new Exception("Mais que um lote de produção encontrado para o produto.");
            }
            if (existingLots.Count == 1)
            {
                productionLot = existingLots.First();
            }
            else
            {
                // EggProducerTypeCode is not derivable from anything on this document —
                // egg inputs belong to fornecimentos (Production Run Supplies), each with its own
                // EggProducerSite.
                var tradeLot = await _tradeLotService.FindByCodeAsync(productionBatch.TradeLotCode);
                // The trade lot is found by the batch's trade-lot code or created on the spot; a
                // new one takes the document date and a fixed producer type.
                if (tradeLot is null)
                {
                    tradeLot = new TradeLot
                    {
                        Code = productionBatch.TradeLotCode,
                        ProductionDate = document.Date,
                        EggProducerTypeCode = EggProducerTypeCode.Biologico,
                    };
                    // Saving returns only an id, so the entity is read back and the lot points to
                    // the stored trade lot.
                    var tradeLotId = await _tradeLotService.SaveAsync(tradeLot);
                    tradeLot = await _tradeLotService.FindByIdAsync(tradeLotId);
                }

                var lotType = await _lotTypeService.FindByIdAsync(LotType.FinishedProductId);
                var newProductionLot = new Lot
                {
                    Series = document.Series,
                    Code = productionBatch.BatchCode,
                    ProductionDate = document.Date,
                    SequenceNumber = productionBatch.LotSequenceNumber,
                    LotType = lotType,
                    PackingCenterLocation = productionBatch.PackingCenterLocation,
                    EggProductionSystem = productionBatch.EggProductionSystem,
                    EggProducerCode = productionBatch.EggProducerCode,
                    LayDate = productionBatch.LayDate,
                    BestBeforeDate = productionBatch.BestBeforeDate,
                    Product = product,
                    TradeLot = tradeLot,
                };

                // Same save-then-reload pattern; a failed reload throws instead of leaving the
                // allocation without a lot.
                var productionLotId = await _lotService.SaveAsync(newProductionLot);
                productionLot = await _lotService.FindByIdAsync(productionLotId)
                    ?? throw new Exception("Erro ao criar lote de produção.");
            }

            // The allocation takes the whole line quantity and moves it from the production
            // location to the document's destination, tied to the batch entity.
            finishedProductLineAlloc = new DocumentLineAllocationModel(new DocumentLineAllocation
            {
                Product = product,
                ProductPackaging = finishedProductLine.ProductPackaging,
                Lot = productionLot,
                Quantity = finishedProductLine.Quantity,
                OriginLocation = productionLocation,
                DestinationLocation = document.DestinationLocation,
                ProductionBatch = productionBatch.GetEntity(),
            });
            // The allocation's unit option must have the same UOM id as the line; if the model
            // offers none, it throws before anything is added to the line.
            var lineUomOption = finishedProductLineAlloc.UomOptions.FirstOrDefault(u => u.Uom.Id == finishedProductLine.UOMId)
              ?? throw new Exception("GetOrCreateFinishedProductLine - uomOption is null");
            finishedProductLineAlloc.SelectedUomOption = lineUomOption;
            // Adding it to the line means a later call for the same line finds it at the top and
            // returns it without creating another.
            finishedProductLine.DocumentLineAllocations.Add(finishedProductLineAlloc);
        }

        return finishedProductLineAlloc;
    }

    /// <summary>
    /// Confirms one box for the active product whose packaging GTIN equals gtin, using that
    /// product's current batch. The caller's delegate gets or creates the box. A box already
    /// confirmed returns its code without changing any quantity or allocation, so repeated
    /// confirmations of one box are harmless.
    /// </summary>
    private async Task<string> ConfirmBoxCoreAsync(
        Guid productionRunId,
        Guid productionBatchId,
        string gtin,
        Func<ProductionRunProductBatchModel, Task<ProductionRunBoxModel>> getOrCreateBoxAsync)
    {
        // Box confirmation and supply activation share this gate, so their read-modify-save
        // sequences don't interleave. The finally below releases it even when an exception is
        // thrown.
        await _saveGate.WaitAsync();
        try
        {
            // When an outer transaction is already running, transaction stays null and commit or
            // rollback is left to whoever opened it.
            await using var transaction = _dbContext.Database.CurrentTransaction is null
                ? await _dbContext.Database.BeginTransactionAsync()
                : null;
            try
            {
                var productionRun = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes)
                    ?? throw new ProductionRunNotFoundException("ProductionRun not found.");
                var productionRunModel = new ProductionRunModel(productionRun);

                // A product with no packaging never matches; if several active products share the
                // GTIN, the first one is used.
                var productionRunProduct = productionRunModel.ActiveProductionRunProducts
                    .FirstOrDefault(prp => prp.ProductPackaging?.GTIN == gtin)
                    ?? throw new ProductionRunProductNotFoundException();
                var productionRunProductBatch = productionRunProduct.CurrentProductionRunProductBatch;
                var currentProductionBatch = productionRunProductBatch?.ProductionBatch;
                if (productionRunProductBatch is null || currentProductionBatch is null)
                {
                    throw new ProductionBatchNotFoundException();
                }
                // The batch is looked up again by id in the run model's own ProductionBatches
                // list, and it throws if the run holds no batch with that id.
                currentProductionBatch = productionRunModel.ProductionBatches.FirstOrDefault(pb => pb.Id == currentProductionBatch.Id)
                   ?? throw new ProductionBatchNotFoundException();

                var productionRunBox = await getOrCreateBoxAsync(productionRunProductBatch);
                // Early return for a confirmed box, before any timestamps or counts are touched.
                if (productionRunBox.ConfirmedAt is not null)
                    return productionRunBox.BoxCode;

                var now = DateTime.Now;
                productionRunBox.ConfirmedAt = now;
                // Reported quantities rise by one only when the box had no label time yet; in that
                // case both timestamps get the same now value.
                if (productionRunBox.LabeledAt is null)
                {
                    productionRunBox.LabeledAt = now;
                    productionRunProductBatch.ReportedQuantity += Decimal.One;
                    productionRunProduct.ReportedQuantity += Decimal.One;
                }

                var productionBatchDocument = await GetProductionBatchDocumentAsync(currentProductionBatch);

                var baseUnitUom = await _uomService.FindByIdAsync(UOM.BaseUnitId)
                    ?? throw new Exception("baseUnitUom is null");
                var productionLocation = await _locationService.FindByIdAsync(Location.ProductionId)
                    ?? throw new Exception("productionLocation is null");

                // componentQuantity is the product of the two figures, e.g. 6 and 10 give 60, and
                // it is passed to the egg-input allocation.
                var (eggsQuantity, packagingQuantity) = GetBomAndPackagingQuantities(productionRunProduct);
                decimal componentQuantity = eggsQuantity * packagingQuantity;
                // Replenishments are computed on a separate model built from the same entity, with
                // every allow-insufficient flag set to false.
                var replenishments = await _productionReplenishmentService
                    .CalculateReplenishmentsAsync(new ProductionRunModel(productionRun), productionRunProduct.Id, allowInsufficientConsumableStock: false, allowInsufficientTradeLotStock: false, allowInsufficientUnsortedTradeLotStock: false);

                // The finished product is allocated first because its lot is passed to each
                // allocation step below.
                var productionLot = await AllocateFinishedProduct(productionRunProduct, productionBatchDocument, currentProductionBatch, baseUnitUom, productionLocation);
                // Reloading the lot with its trade lot and egg-size mappings gives the egg-input
                // allocation that data.
                productionLot = await _lotService.FindByIdAsync(productionLot.Id!.Value, "TradeLot", "Product", "Product.ProductEggSizeMappings", "Product.ProductEggSizeMappings.EggSize") ?? throw new Exception("productionLot is null");
                await AllocateEggInputsAsync(productionRunModel, productionRunProduct, productionBatchDocument, currentProductionBatch, replenishments, baseUnitUom, productionLocation, componentQuantity, productionLot);
                AllocateBomPackingMaterials(productionRunProduct, productionBatchDocument, currentProductionBatch, replenishments, productionLocation, packagingQuantity, productionLot);
                AllocatePackagingMaterials(productionRunProduct, productionBatchDocument, currentProductionBatch, replenishments, productionLocation, productionLot);

                // Each confirmed box adds one unit to the product batch, the product and the batch
                // document.
                productionRunProductBatch.Quantity += Decimal.One;
                productionRunProduct.Quantity += Decimal.One;
                productionBatchDocument.QuantityProduced += Decimal.One;

                // The document is saved before the run; both saves fall inside the same
                // transaction when one is active.
                await _documentService.SaveDocumentAsync(productionBatchDocument.GetEntity());
                await SaveAsync(productionRunModel.GetEntity());
                // Commit only when this call opened the transaction.
                if (transaction is not null)
                {
                    await transaction.CommitAsync();
                }
                return productionRunBox.BoxCode;
            }
            catch
            {
                // Roll back only a transaction this call owns, then rethrow so the caller sees the
                // original error.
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
    /// Activates one supply of the run. It chooses the batch the supply feeds, either by reusing
    /// the current batch or by starting a new one. A replaced batch is closed and its document
    /// completed. Other supplies that share zones or differ in egg production system are trimmed or
    /// removed. The supply is then marked active and linked to the batch, and everything is saved
    /// with one run save.
    /// </summary>
    public async Task ActivateSupplyAsync(Guid productionRunId, Guid productionRunSupplyId)
    {
        await _saveGate.WaitAsync();
        try
        {
            await using var transaction = _dbContext.Database.CurrentTransaction is null
                ? await _dbContext.Database.BeginTransactionAsync()
                : null;
            try
            {
                var productionRun = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes)
                    ?? throw new ProductionRunNotFoundException("ProductionRun not found.");
                // The egg grader selects the main production terminal, whose algorithm key chooses
                // the trade-lot code generator used below.
                if (productionRun.EggGraderId is null)
                {
                    throw new ProductionRunNotFoundException("EggGraderId is null.");
                }
                var terminal = await _terminalHelperService.GetMainProductionTerminalAsync(productionRun.EggGraderId.Value);
                if (string.IsNullOrWhiteSpace(terminal.TradeLotCodeAlgorithmKey))
                {
                    throw new Exception("Algoritmo de código de lote comercial não configurado para o terminal.");
                }
                // An unknown key throws with the key in the message.
                var algorithm = _tradeLotCodeAlgorithmRegistry.GetByKey(terminal.TradeLotCodeAlgorithmKey) ?? throw new Exception($"Algoritmo de código de lote comercial não encontrado. (key = {terminal.TradeLotCodeAlgorithmKey})");
                var productionRunModel = new ProductionRunModel(productionRun);

                var productionRunModelProductionRunSupply = productionRunModel.ProductionRunSupplies.FirstOrDefault(prps => prps.Id == productionRunSupplyId)
                    ?? throw new Exception($"Fornecimento não encontrado");
                // The supply's zones are mapped to scope partitions; an empty result throws before
                // any batch is chosen.
                var scopeGroups = productionRunModel.GetPartitionsForZones(productionRunModelProductionRunSupply.ZoneIds.ToList());
                if (scopeGroups.Count == 0)
                {
                    throw new Exception("Erro interno - scope inválido.");
                }

                ProductionBatchModel? nextProductionBatch = null;
                ProductionBatchModel? currentProductionBatch;
                // With a single concurrent batch, the first active batch is current whatever the
                // scope; otherwise the current batch is the one for this scope.
                if (productionRunModel.MaxConcurrentBatches == 1)
                {
                    currentProductionBatch = productionRunModel.ActiveProductionBatches.FirstOrDefault();
                }
                else
                {
                    currentProductionBatch = productionRunModel.GetCurrentBatchForScope(scopeGroups);
                }

                if (currentProductionBatch is null)
                {
                    Console.WriteLine("currentProductionBatch is null");
                    // No current batch: a new one is created and added to the run model.
                    nextProductionBatch = await CreateNewProductionBatch(productionRunModel, productionRunModelProductionRunSupply, algorithm);
                }
                else
                {
                    Console.WriteLine("currentProductionBatch: " + currentProductionBatch.BatchCode);
                    if (currentProductionBatch.MustStartNewBatchFor(productionRunModelProductionRunSupply))
                    {
                        // A new batch is allowed only if the current one has its by-products or
                        // its finished goods confirmed; either one is enough.
                        if (!currentProductionBatch.ByproductsConfirmed && !currentProductionBatch.FinishedGoodsConfirmed)
                        {
                            throw new Exception("Lote de Produção não confirmado");
                        }
                        nextProductionBatch = await CreateNewProductionBatch(productionRunModel, productionRunModelProductionRunSupply, algorithm);
                    }
                    else
                    {
                        // Reuse path: the current batch restarts now, its end time is cleared, and
                        // its egg origin fields and trade-lot code are replaced with this
                        // supply's. Best-before is the lay date plus 28 days, or null when there
                        // is no lay date.
                        DateTime? layDate = productionRunModelProductionRunSupply.LayDate;
                        DateTime? bestBefore = layDate?.AddDays(28);
                        var tradeLotCode = await algorithm.GenerateAsync(new TradeLotGenerationContext
                        {
                            ProductionDate = productionRunModel.Date,
                            EggProducerSite = productionRunModelProductionRunSupply.EggProducerSite,
                        });

                        nextProductionBatch = currentProductionBatch;

                        nextProductionBatch.StartDateTime = DateTime.Now;
                        nextProductionBatch.EndDateTime = null;

                        nextProductionBatch.TradeLotCode = tradeLotCode;
                        nextProductionBatch.EggProductionSystem = productionRunModelProductionRunSupply.EggProductionSystem;
                        nextProductionBatch.EggProducerCode = productionRunModelProductionRunSupply.EggProducerSite.Code;
                        nextProductionBatch.LayDate = layDate;
                        nextProductionBatch.BestBeforeDate = bestBefore;
                    }
                }

                var productionStates = await _productionStateRepository.GetAllAsync();
                var productionRunSupplyStatuses = await _productionRunSupplyStatusRepository.GetAllAsync();
                // Closing happens only when a current batch existed and a different batch was
                // chosen; the reuse path keeps the same id and skips this block.
                if (currentProductionBatch is not null && currentProductionBatch.Id != nextProductionBatch!.Id)
                {
                    var now = DateTime.Now;
                    currentProductionBatch.EndDateTime = now;

                    var productionBatchDocument = await GetProductionBatchDocumentAsync(currentProductionBatch);
                    // Consumables are recalculated on the old batch's document before it is marked
                    // completed and saved.
                    await RecalculateConsumables(productionRunModel, currentProductionBatch, productionBatchDocument);
                    var documentStatuses = await _documentStatusService.GetAllAsync();
                    productionBatchDocument.DocumentStatus = documentStatuses.First(ds => ds.Code == "completed");
                    await _documentService.SaveDocumentAsync(productionBatchDocument.GetEntity());

                    // If the egg production system changed, the old batch's products are set to
                    // the active state and are not linked to the new batch. Otherwise each product
                    // gets a new link row to the new batch.
                    if (currentProductionBatch.EggProductionSystem.Id != nextProductionBatch.EggProductionSystem.Id)
                    {
                        foreach (var item in currentProductionBatch.ProductionRunProducts)
                        {
                            item.ProductionState = productionStates.First(s => s.Code == "active");
                        }
                    }
                    else
                    {
                        foreach (var myProductionRunProduct in currentProductionBatch.ProductionRunProducts)
                        {
                            var newProductionRunProductBatch = new ProductionRunProductBatch { ProductionBatchId = nextProductionBatch.Id };
                            myProductionRunProduct.ProductionRunProductBatches.Add(new ProductionRunProductBatchModel(newProductionRunProductBatch, myProductionRunProduct));
                        }
                    }
                }

                // The supplies considered are all active ones with a single concurrent batch,
                // otherwise only Received supplies in the same scope, other than the one activated.
                List<ProductionRunSupplyModel> productionRunSupplies = new();
                if (productionRunModel.MaxConcurrentBatches == 1)
                {
                    productionRunSupplies = productionRunModel.ActiveProductionRunSupplies.ToList();
                }
                else
                {
                    productionRunSupplies = productionRunModel.SuppliesInScope(scopeGroups)
                         .Where(p => p.ProductionRunSupplyStatus.Code == "received" && p != productionRunModelProductionRunSupply)
                         .ToList();
                }

                var productionRunSuppliesToDelete = new List<ProductionRunSupplyModel>();
                // Supplies with a different egg production system are removed outright. The others
                // lose the zones they share with the activated supply and are removed when no zone
                // remains. For example, zones {A,B} against {B,C} keep {A}, while {B} alone is
                // removed.
                foreach (var myProductionRunSupply in productionRunSupplies)
                {
                    if (myProductionRunSupply.EggProductionSystem.Id != productionRunModelProductionRunSupply.EggProductionSystem.Id)
                    {
                        productionRunSuppliesToDelete.Add(myProductionRunSupply);
                        continue;
                    }

                    // ToList copies the shared zones first, so ZoneIds is not changed while it is
                    // being enumerated.
                    foreach (var zoneId in myProductionRunSupply.ZoneIds.Where(zid => productionRunModelProductionRunSupply.ZoneIds.Contains(zid)).ToList())
                    {
                        myProductionRunSupply.ZoneIds.Remove(zoneId);
                    }
                    if (myProductionRunSupply.ZoneIds.Count == 0)
                    {
                        productionRunSuppliesToDelete.Add(myProductionRunSupply);
                    }
                }
                // Removal is from the run model's list, so these supplies are left out of the
                // model that is saved below.
                foreach (var productionRunSupplyToDelete in productionRunSuppliesToDelete)
                {
                    productionRunModel.ProductionRunSupplies.Remove(productionRunSupplyToDelete);
                }

                // First throws if no status has the code "active".
                productionRunModelProductionRunSupply.ProductionRunSupplyStatus = productionRunSupplyStatuses.First(p => p.Code == "active");

                // A link to the chosen batch is added only if missing, so activating against a
                // batch the supply already feeds adds no duplicate.
                var existingProductionRunSupplyBatch = productionRunModelProductionRunSupply.ProductionRunSupplyBatches.FirstOrDefault(b => b.ProductionBatch.Id == nextProductionBatch!.Id);
                if (existingProductionRunSupplyBatch is null)
                {
                    var newProductionRunSupplyBatch = new ProductionRunSupplyBatch { ProductionBatchId = nextProductionBatch!.Id };
                    productionRunModelProductionRunSupply.ProductionRunSupplyBatches.Add(new ProductionRunSupplyBatchModel(newProductionRunSupplyBatch, productionRunModelProductionRunSupply));
                }

                // The IsNext flag is cleared on every supply of the run, not only on the activated
                // one.
                foreach (var myProductionRunSupply in productionRunModel.ProductionRunSupplies.Where(p => p.IsNext == true))
                {
                    myProductionRunSupply.IsNext = false;
                }

                // This one save carries the batch, product and supply changes made on the model
                // above.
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
    /// Builds a batch from the run's date and packing center and the supply's egg origin, with
    /// best-before 28 days after the lay date. It saves the batch, reloads it with includes, wraps
    /// it in a model and appends it to the run model, so later lookups by id in ProductionBatches
    /// find it.
    /// </summary>
    private async Task<ProductionBatchModel> CreateNewProductionBatch(ProductionRunModel productionRunModel, ProductionRunSupplyModel supplyToActivate, ITradeLotCodeAlgorithm algorithm)
    {
        var now = DateTime.Now;
        var productionDate = productionRunModel.Date;
        var packingCenter = productionRunModel.PackingCenterLocation;
        var layDate = supplyToActivate.LayDate;
        DateTime? bestBefore = layDate?.AddDays(28);
        var tradeLotCode = await algorithm.GenerateAsync(new TradeLotGenerationContext
        {
            ProductionDate = productionDate,
            EggProducerSite = supplyToActivate.EggProducerSite,
        });

        // The sequence comes from the counter for this production date and is used both as
        // LotSequenceNumber and in the batch code.
        var lotSequence = await GetNextSequenceNumber(productionDate);
        var productionBatch = new ProductionBatch
        {
            ProductionRunId = productionRunModel.Id,
            ProductionDate = productionDate,
            StartDateTime = now,
            EndDateTime = null,
            BatchCode = GenerateProductionLotCode(productionDate, packingCenter, lotSequence),
            PackingCenterLocation = packingCenter,
            LotSequenceNumber = lotSequence,
            TradeLotCode = tradeLotCode,
            EggProductionSystem = supplyToActivate.EggProductionSystem,
            EggProducerCode = supplyToActivate.EggProducerSite.Code,
            LayDate = layDate,
            BestBeforeDate = bestBefore,
        };
        // Saving returns an id; the reload brings back the batch with ProductionBatchUtil.Includes
        // before it is wrapped.
        var productionBatchId = await _productionBatchService.SaveAsync(productionBatch);
        productionBatch = await _productionBatchService.FindByIdAsync(productionBatchId, ProductionBatchUtil.Includes);

        var productionBatchModel = new ProductionBatchModel(productionBatch, productionRunModel);
        productionRunModel.ProductionBatches.Add(productionBatchModel);
        return productionBatchModel;
    }

    /// <summary>
    /// The number is allocated by the sequence counter service, keyed by production date.
    /// </summary>
    protected async Task<long> GetNextSequenceNumber(DateTime productionDate) =>
        await _sequenceCounterService.AllocateNextLotNumberAsync(productionDate);

    protected static string GenerateProductionLotCode(DateTime productionDate, Location packingCenterLocation, long sequence)
    {
        // The invariant-culture yyyyMMdd date is joined with the sequence, e.g. sequence 7 gives
        // "LP-<yyyyMMdd>-7".
        var productionDateString = productionDate.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        return $"LP-{productionDateString}-{sequence}";
    }
}
