/*
 * Records egg byproducts and closes out production batches and runs, working on in-memory models
 * that are written back at the end of each public operation. ConfirmSupplyBatchAsync stores the
 * dirty and cracked counts of a supply batch. It turns the change in those counts into allocations
 * on byproduct result lines of the batch document, and for accumulator supplies also into matching
 * raw-egg input allocations. FinishBatchAsync and FinalizeProductionRunAsync move batches and runs
 * into their finished states. All three public methods hold _saveGate for their whole duration and
 * save inside a database transaction.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.Exceptions;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Util;
using Shared.DB.Interfaces;
using Shared.DB.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Shared.DB.Services {
  public partial class DBProductionRunService : DBBaseEntityService<ProductionRun>, IProductionRunService {
    /// <summary>
    /// Takes absolute cracked and dirty quantities for one supply batch and posts only their
    /// difference from any earlier confirmation. It saves the run and the batch document in one
    /// transaction that it always begins itself.
    /// </summary>
    public async Task ConfirmSupplyBatchAsync(Guid productionRunId, Guid productionBatchId, Guid productionRunSupplyBatchId, decimal crackedQuantity, decimal dirtyQuantity) {
      // Held until the finally block, so a failure anywhere still releases the gate.
      await _saveGate.WaitAsync();
      try {
        using var transaction = await _dbContext.Database.BeginTransactionAsync();
        try {
          // The model is built from the loaded entity, and GetEntity() at the end hands the edited
          // state back for saving, so lookups must use ProductionRunUtil.Includes.
          ProductionRun productionRun = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes) ?? throw new ProductionRunNotFoundException();
          ProductionRunModel productionRunModel = new(productionRun);
          ProductionBatchModel productionBatchModel = productionRunModel
            .ProductionBatches?.FirstOrDefault(pb => pb.Id == productionBatchId)
            ?? throw new ProductionRunNotFoundException("ProductionBatch not found.");
          // The byproduct allocations are added to lines of this document, so a missing document
          // aborts before anything changes.
          DocumentModel productionBatchDocumentModel = await GetProductionBatchDocumentAsync(productionBatchModel) ?? throw new ProductionBatchDocumentNotFoundException();

          ProductionRunSupplyBatchModel productionRunSupplyBatch = productionBatchModel.ProductionRunSupplyBatches?.FirstOrDefault(prsb => prsb.Id == productionRunSupplyBatchId) ?? throw new ProductionRunNotFoundException("ProductionRunSupplyBatch not found.");

          // Confirming again overwrites the stored quantities, so the allocations below add only
          // the change from the earlier confirmation.
          decimal dirtyChange = dirtyQuantity - (productionRunSupplyBatch.IsConfirmed ? productionRunSupplyBatch.DirtyQuantity : 0);
          decimal crackedChange = crackedQuantity - (productionRunSupplyBatch.IsConfirmed ? productionRunSupplyBatch.CrackedQuantity : 0);
          // These assignments must come after both changes are computed, because the changes read
          // the old stored values.
          productionRunSupplyBatch.IsConfirmed = true;
          productionRunSupplyBatch.CrackedQuantity = crackedQuantity;
          productionRunSupplyBatch.DirtyQuantity = dirtyQuantity;

          UOM? baseUnitUom = await _uomService.FindByIdAsync(UOM.BaseUnitId, null) ?? throw new Exception("baseUnitUom is null");

          Location? productionLocation = await _locationService.FindByIdAsync(Location.ProductionId, null) ?? throw new Exception("productionLocation is null");

          Location? breakageLossLocation = await _locationService.FindByIdAsync(Location.BreakageLossId, null) ?? throw new Exception("breakageLossLocation is null");

          // The defect products are chosen per egg production system of the batch, so that system
          // must be set on the batch.
          Product dirtyProduct = await _productService.FindRawEggProductWithDefectAsync(productionBatchModel.EggProductionSystem!.Id!.Value, EggDefect.DirtyId, ProductUtil.MinimalIncludes) ?? throw new Exception("Não foi possivel identificar o produto de Ovos Sujos");

          Product crackedProduct = await _productService.FindRawEggProductWithDefectAsync(productionBatchModel.EggProductionSystem!.Id!.Value, EggDefect.CrackedId, ProductUtil.MinimalIncludes) ?? throw new Exception("Não foi possivel identificar o produto de Ovos Fissurados");

          // Dirty eggs are allocated from the production location and cracked eggs from the
          // breakage-loss location.
          Lot? dirtyLot = await AllocateByproduct(dirtyProduct, productionBatchDocumentModel, productionBatchModel, productionLocation, dirtyChange);
          // The lot is reloaded with its product's egg size mappings, which
          // AllocateByproductEggInputsAsync reads to pick the egg size.
          dirtyLot = await _lotService.FindByIdAsync(dirtyLot.Id!.Value, ["TradeLot", "Product", "Product.ProductEggSizeMappings", "Product.ProductEggSizeMappings.EggSize"]) ?? throw new Exception("dirtyLot is null");
          Lot? crackedLot = await AllocateByproduct(crackedProduct, productionBatchDocumentModel, productionBatchModel,breakageLossLocation, crackedChange);
          crackedLot = await _lotService.FindByIdAsync(crackedLot.Id!.Value, ["TradeLot", "Product", "Product.ProductEggSizeMappings", "Product.ProductEggSizeMappings.EggSize"]) ?? throw new Exception("crackedLot is null");

          // Runs for both defect lots, but it returns at once unless the supply uses the
          // accumulator infeed type.
          await AllocateByproductEggInputsAsync(productionRunModel, productionBatchDocumentModel, productionBatchModel, productionRunSupplyBatch.ProductionRunSupply!, baseUnitUom, productionLocation, dirtyChange, dirtyLot);
          await AllocateByproductEggInputsAsync(productionRunModel, productionBatchDocumentModel, productionBatchModel, productionRunSupplyBatch.ProductionRunSupply!, baseUnitUom, breakageLossLocation, crackedChange, crackedLot);

          // The run is saved before the document, and the commit comes only after both succeed.
          await SaveAsync(productionRunModel.GetEntity());
          await _documentService.SaveDocumentAsync(productionBatchDocumentModel.GetEntity());
          await transaction.CommitAsync();
        }
        catch {
          // Rolls back and rethrows the original exception, so callers see the first failure.
          await transaction.RollbackAsync();
          throw;
        }
      }
      finally {
        _saveGate.Release();
      }
    }
    /// <summary>
    /// Adds a quantity to the single allocation of a product's result line in the batch document
    /// and returns that allocation's lot. The batch must pass ProductionBatchUtil.IsComplete before
    /// the document is touched.
    /// </summary>
    private async Task<Lot> AllocateByproduct(
      Product product,
      DocumentModel document,
      ProductionBatchModel productionBatch,
      Location productionLocation,
      decimal quantity
    ) {
      bool isValidProductionBatch = ProductionBatchUtil.IsComplete(productionBatch.GetEntity());
      if (!isValidProductionBatch) {
        throw new Exception("Lote de produção Inválido");
      }
      DocumentLineModel byproductProductLine = GetOrCreateByproductLine(document, product);
      DocumentLineAllocationModel byproductAllocation = await GetOrCreateByproductAllocation(byproductProductLine, product, document, productionBatch, productionLocation);
      // Added rather than assigned, because the caller passes a change that may be negative.
      byproductAllocation.Quantity += quantity;
      // The line total is rebuilt from its allocations after each change.
      byproductProductLine.RecalculateQuantity();
      return byproductAllocation.Lot!;
    }

    /// <summary>
    /// Finds the result line for the product or appends a new one with quantity 0, so repeated
    /// confirmations reuse one line per product.
    /// </summary>
    private static DocumentLineModel GetOrCreateByproductLine(
      DocumentModel productionBatchDocument,
      Product product
    ) {
      DocumentLineModel? byproductLine = productionBatchDocument.DocumentLines.FirstOrDefault(dl => dl.DocumentLineType == DocumentLineType.Result && dl.ProductId == product.Id);
      if (byproductLine == null) {
        byproductLine = new DocumentLineModel(new DocumentLine {
          DocumentLineType = DocumentLineType.Result,
          Product = product,
          Quantity = 0
        });
        // First() throws if none of the line's UOM options has the product's UOM.
        byproductLine.SelectedUomOption = byproductLine.UomOptions.First(u => u.Uom.Id == product.UOM!.Id);
        productionBatchDocument.DocumentLines.Add(byproductLine);
      }
      return byproductLine;
    }

    /// <summary>
    /// Returns the first allocation on the byproduct line, or creates one backed by an industry egg
    /// lot. An existing lot matching the batch's packing center, production date and sequence
    /// number is reused before a new lot is created.
    /// </summary>
    private async Task<DocumentLineAllocationModel> GetOrCreateByproductAllocation(
      DocumentLineModel byproductLine,
      Product product,
      DocumentModel document,
      ProductionBatchModel productionBatch,
      Location productionLocation
    ) {
      if (product.EggDefect == null) {
        throw new Exception("EggDefect is null");
      }

      // Any defect code other than "cracked" gets the "I" suffix. Example: batch code "B12" with
      // the cracked product gives lot code "B12-D".
      string suffix = product.EggDefect.Code == "cracked"
        ? "D"
        : "I";

      // Only the first allocation is considered, since this method is what adds allocations to
      // byproduct lines.
      DocumentLineAllocationModel? byproductAllocation = byproductLine.DocumentLineAllocations.FirstOrDefault();
      if (byproductAllocation == null) {
        Lot? productionLot = null;
        var productionFilter = new LotFilter {
          LotTypeIds = [LotType.IndustryEggId],
          ProductId = product.Id,
          PackingCenterLocationId = productionBatch.PackingCenterLocation!.Id,
          ProductionDate = productionBatch.ProductionDate,
          SequenceNumber = productionBatch.LotSequenceNumber
        };
        var matchingProductionLots = await _lotService.GetAllAsync(null,
          productionFilter,
          ["TradeLot", "Product", "Product.ProductEggSizeMappings", "Product.ProductEggSizeMappings.EggSize"],
          false
        );
        Console.WriteLine($"GetOrCreateByproductAllocation - productionLots.Count: {matchingProductionLots.Count}");
        // More than one matching lot is treated as an error rather than choosing one.
        if (matchingProductionLots.Count > 1) {
          throw new Exception("Mais que um lote de produção encontrado para o produto.");
        }
        else if (matchingProductionLots.Count == 1) {
          productionLot = matchingProductionLots.First();
        }
        else {
          // The trade lot is looked up by the batch's trade lot code and created only if none
          // exists.
          TradeLot? tradeLot = await _tradeLotService.FindByCodeAsync(productionBatch.TradeLotCode);
          if (tradeLot == null) {
            tradeLot = new TradeLot {
              Code = productionBatch.TradeLotCode,
              ProductionDate = productionBatch.ProductionDate,
              EggProducerTypeCode = EggProducerTypeCode.AviarioIntensivo
            };
            Guid tradeLotId = await _tradeLotService.SaveAsync(tradeLot);
            // Re-read after saving so the lot below refers to the stored trade lot.
            tradeLot = await _tradeLotService.FindByIdAsync(tradeLotId) ?? throw new Exception("Failed to create Trade Lot.");
          }
          LotType industryLotType = await _lotTypeService.FindByIdAsync(LotType.IndustryEggId) ?? throw new Exception("Industry Lot Type not found.");
          // The new lot copies batch, location and egg origin data from the production batch and
          // has no best-before date.
          productionLot = new Lot {
            Series = document.Series,
            Code = $"{productionBatch.BatchCode}-{suffix}",
            ProductionBatch = productionBatch.GetEntity(),
            ProductionDate = productionBatch.ProductionDate,
            SequenceNumber = productionBatch.LotSequenceNumber,
            LotType = industryLotType,
            PackingCenterLocation = productionBatch.PackingCenterLocation,
            EggProductionSystem = productionBatch.EggProductionSystem,
            EggProducerCode = productionBatch.EggProducerCode,
            LayDate = productionBatch.LayDate,
            BestBeforeDate = null,
            Product = product,
            TradeLot = tradeLot
          };
          Guid productionLotId = await _lotService.SaveAsync(productionLot);
          // Saved at once and re-read, so its Id exists when the allocation and later egg input
          // lookups use it.
          productionLot = await _lotService.FindByIdAsync(productionLotId) ?? throw new Exception("Failed to create Production Lot.");
        }

        // For a line just created this starting quantity is 0, and the caller then adds the
        // change.
        byproductAllocation = new DocumentLineAllocationModel(new DocumentLineAllocation {
          Product = product,
          Lot = productionLot,
          Quantity = byproductLine.Quantity,
          OriginLocation = productionLocation,
          DestinationLocation = document.DestinationLocation,
          ProductionBatch = productionBatch.GetEntity()
        }) {
          // Uses the same unit option as its line, so the allocation and line quantities are in
          // one unit.
          SelectedUomOption = byproductLine.SelectedUomOption
        };
        byproductLine.DocumentLineAllocations.Add(byproductAllocation);
      }

      return byproductAllocation;
    }
    /// <summary>
    /// Marks the run finished and may first return all replenishments. It starts a transaction only
    /// when none is active, and otherwise works inside the caller's transaction without committing
    /// it.
    /// </summary>
    public async Task FinalizeProductionRunAsync(Guid productionRunId, bool returnAllReplenishments) {
      await _saveGate.WaitAsync();
      try {
        using var transaction = _dbContext.Database.CurrentTransaction == null
          ? await _dbContext.Database.BeginTransactionAsync()
          : null;

        try {
          ProductionRun productionRun = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes) ?? throw new ProductionRunNotFoundException();
          ProductionRunModel productionRunModel = new(productionRun);
          List<ProductionRunStatus> productionRunStatusList = await _productionRunStatusService.GetAllAsync(null, false);
          // First() throws if no status has the code "finished".
          productionRunModel.ProductionRunStatus = productionRunStatusList.First(ps => ps.Code == "finished");

          if (returnAllReplenishments) await ReturnAllReplenishmentsAsync(productionRunModel);

          await SaveAsync(productionRunModel.GetEntity());
          // Committed only when this method opened the transaction.
          if (transaction != null) await transaction.CommitAsync();
        }
        catch {
          if (transaction != null) await transaction.RollbackAsync();
          throw;
        }
      }
      finally {
        _saveGate.Release();
      }
    }
    /// <summary>
    /// Ends one batch: stamps its end time, removes its active supplies from the run, marks its
    /// active products finished, recalculates consumables and confirms the batch document. Like
    /// FinalizeProductionRunAsync, it joins an already active transaction.
    /// </summary>
    public async Task FinishBatchAsync(Guid productionRunId, Guid productionBatchId) {
      await _saveGate.WaitAsync();
      try {
        using var transaction = _dbContext.Database.CurrentTransaction == null
          ? await _dbContext.Database.BeginTransactionAsync()
          : null;

        try {
          ProductionRun productionRun = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes) ?? throw new ProductionRunNotFoundException();
          ProductionRunModel productionRunModel = new(productionRun);
          // A run without an egg grader cannot finish batches.
          if (productionRunModel.EggGrader == null) {
            throw new EggGraderNotFoundException();
          }

          ProductionBatchModel productionBatch = productionRunModel.ProductionBatches.FirstOrDefault(x => x.Id == productionBatchId) ?? throw new Exception("Lote de Produção não encontrado");
          var hasOutput = productionBatch.HasAnyProductionRunSupplyBatchWithOutput
                            || productionBatch.HasAnyProductionRunProductBatchWithOutput;

          // Byproduct and finished-goods confirmations are only demanded when some supply or
          // product batch has output; a batch without output can finish unconfirmed.
          if (hasOutput) {
            if (!productionBatch.ByproductsConfirmed) {
              throw new Exception("Subprodutos não confirmados");
            }
            if (!productionBatch.FinishedGoodsConfirmed) {
              throw new Exception("Produtos acabados não confirmados");
            }
          }

          // Local server time, not UTC.
          productionBatch.EndDateTime = DateTime.Now;

          // The snapshot keeps the loop independent of the run collection it removes from.
          foreach (var productionRunSupply in productionBatch.ActiveProductionRunSupplies.ToList()) {
            productionRunModel.ProductionRunSupplies.Remove(productionRunSupply);
          }
          List<ProductionState> productionStateList = await _productionStateRepository.GetAllAsync();
          foreach (var productionRunProduct in productionBatch.ActiveProductionRunProducts.ToList()) {
            productionRunProduct.ProductionState = productionStateList.First(ps => ps.Code == "finished");
          }

          DocumentModel productionBatchDocument = await GetProductionBatchDocumentAsync(productionBatch);
          // Consumables are recalculated before the document status changes to confirmed and
          // before anything is saved.
          await RecalculateConsumables(productionRunModel, productionBatch, productionBatchDocument);

          List<DocumentStatus> documentStatusList = await _documentStatusService.GetAllAsync(null, false);
          productionBatchDocument.DocumentStatus = documentStatusList.First(ds => ds.Code == "confirmed");

          await SaveAsync(productionRunModel.GetEntity());
          await _documentService.SaveDocumentAsync(productionBatchDocument.GetEntity());

          if (transaction != null) await transaction.CommitAsync();
        }
        catch {
          if (transaction != null) await transaction.RollbackAsync();
          throw;
        }
      }
      finally {
        _saveGate.Release();
      }
    }
    
    /// <summary>
    /// Records the raw-egg input consumed into a byproduct lot, only for accumulator supplies. It
    /// finds or creates an allocation keyed by the egg's origin, the batch, the egg size and the
    /// output lot, then adds the quantity change.
    /// </summary>
    private async Task AllocateByproductEggInputsAsync(
      ProductionRunModel productionRunModel,
      DocumentModel productionBatchDocument,
      ProductionBatchModel currentProductionBatch,
      ProductionRunSupplyModel productionRunSupply,
      UOM baseUnitUom,
      Location productionLocation,
      decimal componentQuantity,
      Lot productionLot
    ) {
      if (productionRunSupply.InfeedTypeCode != InfeedTypeCode.Accumulator) {
        return;
      }

      // Exactly one active grade-A raw egg product must exist for the supply's egg production
      // system, or the method throws.
      List<Product> products = await _productService.GetAllAsync(null, new ProductFilter {
        IsActive = true,
        ProductTypeIds = [ProductType.RawEggId],
        EggProductionSystemIds = [productionRunSupply.EggProductionSystem!.Id!.Value],
        EggGradeIds = [EggGrade.AId]
      }, ProductUtil.MinimalIncludes, false);

      if (products.Count != 1) {
        throw new Exception("There should be exactly one product for the given EggProductionSystem and ProductType.");
      }

      LotType hatcheryLotType = await _lotTypeService.FindByIdAsync(LotType.RawEggId) ?? throw new Exception("Hatchery Lot Type not found.");

      // The pavillion becomes the allocation's origin location, so it is required here.
      if (productionRunSupply.Pavillion == null) {
        throw new Exception("Pavillion is required for Accumulator infeed type.");
      }

      Product product = products.First();
      DocumentLineModel eggInputLine = GetOrCreateEggInputComponentLine(
        productionBatchDocument,
        product,
        baseUnitUom
      );
      // Built in memory on each call with today's date. It is used both as the match key and as
      // the lot of a new allocation.
      Lot lot = LotUtil.CreateHatcheryLot(
        hatcheryLotType,
        productionBatchDocument.Series,
        product,
        DateTime.Today,
        productionRunSupply.EggProductionSystem,
        productionRunSupply.EggProducerSite.Code
      );

      // The egg size comes from the output lot product's first size mapping; with no mapping
      // nothing is recorded and the change is dropped.
      var matchingEggSizes = productionLot.Product!.ProductEggSizeMappings.Select(x => x.EggSize);
      var eggSize = matchingEggSizes.FirstOrDefault();
      if (eggSize == null) {
        return;
      }

      // An existing allocation is reused only when lay date, production system, producer code,
      // product, origin, batch, egg size and output lot all match, so different days or sources
      // get separate allocations.
      DocumentLineAllocationModel? eggInputAllocation = eggInputLine.DocumentLineAllocations.FirstOrDefault(dla =>
        dla.Lot != null &&
        dla.Lot.LayDate == lot.LayDate &&
        dla.Lot.EggProductionSystemId == lot.EggProductionSystem!.Id &&
        dla.Lot.EggProducerCode == lot.EggProducerCode &&
        dla.ProductId == product.Id &&
        dla.OriginLocationId == productionRunSupply.Pavillion!.Id &&
        dla.ProductionBatch!.Id == currentProductionBatch.Id &&
        dla.EggSizeId == eggSize.Id &&
        dla.OutputLotId == productionLot.Id
      );

      if (eggInputAllocation == null) {
        // The quantity is in base units with a ratio of 1 to the product UOM's Factor, and starts
        // at 0 before the change is added.
        eggInputAllocation = new DocumentLineAllocationModel(new DocumentLineAllocation {
          DocumentId = productionBatchDocument.Id!.Value,
          DocumentLineId = eggInputLine.Id,

          Product = product,
          ProductId = product.Id,

          UOMId = UOM.BaseUnitId,
          UOM = baseUnitUom,

          UOMToMainNumerator = 1,
          UOMToMainDenominator = product.UOM!.Factor,

          Quantity = 0,

          Lot = lot,
          LotId = lot?.Id,

          OriginLocation = productionRunSupply.Pavillion,
          DestinationLocation = productionLocation,
          ProductionBatch = currentProductionBatch.GetEntity(),
          
          EggSize = eggSize,

          OutputLot = productionLot,
          OutputLotId = productionLot.Id
          
        });
        // Added to the line so the RecalculateQuantity call below includes it.
        eggInputLine.DocumentLineAllocations.Add(eggInputAllocation);
      }

      // The quantity is added, not assigned: the caller hands in only the change from an earlier
      // confirmation of the same supply batch.
      eggInputAllocation.Quantity += componentQuantity;
      // Rebuilds the line total from its allocations, the same as for byproduct lines.
      eggInputLine.RecalculateQuantity();

    }
    
  }
}
