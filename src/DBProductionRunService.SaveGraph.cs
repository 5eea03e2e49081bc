/*
 * Saves a production run and its whole owned tree of child records. It turns each reference to a
 * related entity into its foreign-key id, then brings each child collection in line with the
 * database: rows with no id are added, rows with an id are updated, and stored rows missing from
 * the incoming list are deleted. The tree is run, then batches, products and supplies, then
 * product batches, then boxes, with supply batches handled under supplies. Each parent is saved
 * before its children so its Id can be stamped onto them. _saveAsync wraps the whole walk in a
 * transaction it opens only when none is active.
 */
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Microsoft.EntityFrameworkCore;
using Shared.DB.Interfaces;

namespace Shared.DB.Services;

public partial class DBProductionRunService : DBBaseEntityService<ProductionRun>, IProductionRunService
{
    /// <summary>
    /// Persists the run and returns its Id. Navigation references are flattened and child
    /// collections are detached before the run itself is added or updated, so the repository call
    /// receives only scalar columns and foreign keys.
    /// </summary>
    private async Task<Guid> _saveAsync(ProductionRun productionRun)
    {
        // Each reference pair works the same way: when the object is present its Id overwrites the
        // FK property and the object is dropped; when it is null the existing FK value is kept as
        // it stands.
        if (productionRun.OriginLocation != null)
        {
            productionRun.OriginLocationId = productionRun.OriginLocation.Id;
            productionRun.OriginLocation = null;
        }

        if (productionRun.DestinationLocation != null)
        {
            productionRun.DestinationLocationId = productionRun.DestinationLocation.Id;
            productionRun.DestinationLocation = null;
        }

        if (productionRun.EggGrader != null)
        {
            productionRun.EggGraderId = productionRun.EggGrader.Id;
            productionRun.EggGrader = null;
        }

        if (productionRun.ProductionRunStatus != null)
        {
            productionRun.ProductionRunStatusId = productionRun.ProductionRunStatus.Id;
            productionRun.ProductionRunStatus = null;
        }

        if (productionRun.PackingCenterLocation != null)
        {
            productionRun.PackingCenterLocationId = productionRun.PackingCenterLocation.Id;
            productionRun.PackingCenterLocation = null;
        }

        // The method opens a transaction only when the context has none, so a caller's enclosing
        // transaction is joined rather than nested; transaction stays null in that case and is
        // never committed or rolled back here.
        using var transaction = _dbContext.Database.CurrentTransaction == null
            ? await _dbContext.Database.BeginTransactionAsync()
            : null;

        try
        {
            // A null collection becomes an empty list, which makes the sync below delete every
            // stored child of that kind, so callers must send the full current collection, not
            // null, to keep existing children.
            var productionBatches = productionRun.ProductionBatches ?? new List<ProductionBatch>();
            productionRun.ProductionBatches = null;

            var productionRunProducts = productionRun.ProductionRunProducts ?? new List<ProductionRunProduct>();
            productionRun.ProductionRunProducts = null;

            var productionRunSupplies = productionRun.ProductionRunSupplies ?? new List<ProductionRunSupply>();
            productionRun.ProductionRunSupplies = null;

            // A missing Id means insert; the repository's returned entity replaces the local one
            // so the Id it carries is used for the children below.
            if (!productionRun.Id.HasValue)
            {
                productionRun = await _productionRunRepository.AddAsync(productionRun);
            }
            else
            {
                productionRun = await _productionRunRepository.UpdateAsync(productionRun);
            }

            // These run after the parent save because each sync reads productionRun.Id.Value to
            // query and stamp children.
            await SyncProductionBatches(productionRun, productionBatches);
            await SyncProductionRunProducts(productionRun, productionRunProducts);
            await SyncProductionRunSupplies(productionRun, productionRunSupplies);

            // Only a transaction opened by this method is committed; an outer one is left for its
            // owner.
            if (transaction != null) await transaction.CommitAsync();

            // Id.Value throws if the saved entity still has no Id.
            return productionRun.Id.Value;
        }
        catch
        {
            // Rollback happens only for a transaction this method owns; the exception is rethrown
            // either way.
            if (transaction != null) await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Makes the stored batches of the run match the given list.
    /// </summary>
    private async Task SyncProductionBatches(ProductionRun productionRun, List<ProductionBatch> productionBatches)
    {
        // Loads the current rows by the run's Id so rows dropped by the caller can be found.
        var productionBatchesInDb = await _productionBatchRepository.GetByAsync<Guid?>(x => x.ProductionRunId, productionRun.Id.Value);

        var recordsToAdd = productionBatches.Where(x => !x.Id.HasValue).ToList();
        var recordsToUpdate = productionBatches.Where(x => x.Id.HasValue).ToList();
        // Stored rows whose Id is not among the incoming ids are removed. Example: stored A, B, C
        // and incoming B plus a new row X give delete A and C, add X, update B.
        var recordsToDelete = productionBatchesInDb.ExceptBy(recordsToUpdate.Select(x => x.Id), x => x.Id).ToList();

        // Deletes go first, then adds, then updates; an incoming row whose Id is not stored still
        // goes down the update path.
        foreach (var item in recordsToDelete)
        {
            await _productionBatchRepository.DeleteAsync(item);
        }

        // The parent Id is stamped on each child before saving, so the caller does not need to set
        // it.
        foreach (var item in recordsToAdd)
        {
            item.ProductionRunId = productionRun.Id;
            await SaveProductionBatchAsync(item);
        }

        // Updated rows are re-pointed at this run too, which moves a batch from another run if its
        // Id belongs there.
        foreach (var item in recordsToUpdate)
        {
            item.ProductionRunId = productionRun.Id;
            await SaveProductionBatchAsync(item);
        }
    }

    /// <summary>
    /// Saves one batch without touching any child collections; it can be called on its own, in
    /// which case no transaction is opened here.
    /// </summary>
    public async Task SaveProductionBatchAsync(ProductionBatch productionBatch)
    {
        // The back-reference to the run is dropped unconditionally, and ProductionRunId is left as
        // set by the caller.
        productionBatch.ProductionRun = null;

        if (productionBatch.Series != null)
        {
            productionBatch.SeriesId = productionBatch.Series.Id;
            productionBatch.Series = null;
        }

        if (productionBatch.PackingCenterLocation != null)
        {
            productionBatch.PackingCenterLocationId = productionBatch.PackingCenterLocation.Id;
            productionBatch.PackingCenterLocation = null;
        }

        if (productionBatch.EggProductionSystem != null)
        {
            productionBatch.EggProductionSystemId = productionBatch.EggProductionSystem.Id;
            productionBatch.EggProductionSystem = null;
        }

        // The return value is discarded, so this same instance is what the repository saves.
        if (!productionBatch.Id.HasValue)
        {
            await _productionBatchRepository.AddAsync(productionBatch);
        }
        else
        {
            await _productionBatchRepository.UpdateAsync(productionBatch);
        }
    }

    /// <summary>
    /// Brings the run's products in line with the incoming list by the same delete, add, update
    /// order used for batches.
    /// </summary>
    private async Task SyncProductionRunProducts(ProductionRun productionRun, List<ProductionRunProduct> productionRunProducts)
    {
        var productionRunProductsInDb = await _productionRunProductRepository.GetByAsync<Guid?>(x => x.ProductionRunId, productionRun.Id.Value);

        var recordsToAdd = productionRunProducts.Where(x => !x.Id.HasValue).ToList();
        var recordsToUpdate = productionRunProducts.Where(x => x.Id.HasValue).ToList();
        // An empty incoming list deletes every stored product of the run.
        var recordsToDelete = productionRunProductsInDb.ExceptBy(recordsToUpdate.Select(x => x.Id), x => x.Id).ToList();

        foreach (var item in recordsToDelete)
        {
            await _productionRunProductRepository.DeleteAsync(item);
        }

        foreach (var item in recordsToAdd)
        {
            item.ProductionRunId = productionRun.Id;
            await SaveProductionRunProductAsync(item);
        }

        foreach (var item in recordsToUpdate)
        {
            item.ProductionRunId = productionRun.Id;
            await SaveProductionRunProductAsync(item);
        }
    }

    /// <summary>
    /// Flattens six references, saves the product, then syncs its product batches.
    /// </summary>
    public async Task SaveProductionRunProductAsync(ProductionRunProduct productionRunProduct)
    {
        if (productionRunProduct.ProductionOrderDocument != null)
        {
            productionRunProduct.ProductionOrderDocumentId = productionRunProduct.ProductionOrderDocument.Id;
            productionRunProduct.ProductionOrderDocument = null;
        }

        if (productionRunProduct.Product != null)
        {
            productionRunProduct.ProductId = productionRunProduct.Product.Id;
            productionRunProduct.Product = null;
        }

        if (productionRunProduct.BOM != null)
        {
            productionRunProduct.BOMId = productionRunProduct.BOM.Id;
            productionRunProduct.BOM = null;
        }

        if (productionRunProduct.NextProductPackaging != null)
        {
            productionRunProduct.NextProductPackagingId = productionRunProduct.NextProductPackaging.Id;
            productionRunProduct.NextProductPackaging = null;
        }

        if (productionRunProduct.ProductPackaging != null)
        {
            productionRunProduct.ProductPackagingId = productionRunProduct.ProductPackaging.Id;
            productionRunProduct.ProductPackaging = null;
        }

        if (productionRunProduct.ProductionState != null)
        {
            productionRunProduct.ProductionStateId = productionRunProduct.ProductionState.Id;
            productionRunProduct.ProductionState = null;
        }

        // Product batches are detached before the save and synced afterwards using the product's
        // Id.
        var productionRunProductBatches = productionRunProduct.ProductionRunProductBatches ?? new List<ProductionRunProductBatch>();
        productionRunProduct.ProductionRunProductBatches = null;

        if (!productionRunProduct.Id.HasValue)
        {
            await _productionRunProductRepository.AddAsync(productionRunProduct);
        }
        else
        {
            await _productionRunProductRepository.UpdateAsync(productionRunProduct);
        }

        // Reads productionRunProduct.Id.Value, so the add above must leave an Id on this same
        // instance, since its return value is not kept.
        await SyncProductionRunProductBatchesAsync(productionRunProduct, productionRunProductBatches);
    }

    /// <summary>
    /// Syncs product batches keyed by ProductionRunProductId rather than by run.
    /// </summary>
    private async Task SyncProductionRunProductBatchesAsync(ProductionRunProduct productionRunProduct, List<ProductionRunProductBatch> productionRunProductBatches)
    {
        var productionRunProductBatchesInDb = await _productionRunProductBatchRepository.GetByAsync<Guid?>(x => x.ProductionRunProductId, productionRunProduct.Id.Value);

        var recordsToAdd = productionRunProductBatches.Where(x => !x.Id.HasValue).ToList();
        var recordsToUpdate = productionRunProductBatches.Where(x => x.Id.HasValue).ToList();
        // Stored rows missing from the incoming ids are deleted; ExceptBy also yields each key
        // only once.
        var recordsToDelete = productionRunProductBatchesInDb.ExceptBy(recordsToUpdate.Select(x => x.Id), x => x.Id).ToList();

        foreach (var item in recordsToDelete)
        {
            await _productionRunProductBatchRepository.DeleteAsync(item);
        }

        foreach (var item in recordsToAdd)
        {
            item.ProductionRunProductId = productionRunProduct.Id;
            await SaveProductionRunProductBatchAsync(item);
        }

        foreach (var item in recordsToUpdate)
        {
            item.ProductionRunProductId = productionRunProduct.Id;
            await SaveProductionRunProductBatchAsync(item);
        }
    }

    /// <summary>
    /// Requires an existing ProductionBatchId link. The sync stamps only ProductionRunProductId, so
    /// the batch id must come from the caller.
    /// </summary>
    public async Task SaveProductionRunProductBatchAsync(ProductionRunProductBatch productionRunProductBatch)
    {
        // A missing batch id throws a plain Exception; inside _saveAsync this rolls back the
        // transaction it owns.
        if (!productionRunProductBatch.ProductionBatchId.HasValue)
        {
            throw new Exception("Produção sem ProductionBatchId");
        }

        // Boxes are detached before the save and reattached through the box sync once the product
        // batch has an Id.
        var productionRunBoxes = productionRunProductBatch.ProductionRunBoxes ?? new List<ProductionRunBox>();
        productionRunProductBatch.ProductionRunBoxes = null;

        if (!productionRunProductBatch.Id.HasValue)
        {
            await _productionRunProductBatchRepository.AddAsync(productionRunProductBatch);
        }
        else
        {
            await _productionRunProductBatchRepository.UpdateAsync(productionRunProductBatch);
        }

        // Needs productionRunProductBatch.Id set by the add or update above.
        await SyncProductionRunBoxesAsync(productionRunProductBatch, productionRunBoxes);
    }

    /// <summary>
    /// Syncs boxes under one product batch with the same delete, add, update order.
    /// </summary>
    private async Task SyncProductionRunBoxesAsync(ProductionRunProductBatch productionRunProductBatch, List<ProductionRunBox> productionRunBoxes)
    {
        var productionRunBoxesInDb = await _productionRunBoxRepository.GetByAsync<Guid?>(x => x.ProductionRunProductBatchId, productionRunProductBatch.Id.Value);

        var recordsToAdd = productionRunBoxes.Where(x => !x.Id.HasValue).ToList();
        var recordsToUpdate = productionRunBoxes.Where(x => x.Id.HasValue).ToList();
        // With no incoming boxes, every stored box of this product batch is deleted.
        var recordsToDelete = productionRunBoxesInDb.ExceptBy(recordsToUpdate.Select(x => x.Id), x => x.Id).ToList();

        foreach (var item in recordsToDelete)
        {
            await _productionRunBoxRepository.DeleteAsync(item);
        }

        foreach (var item in recordsToAdd)
        {
            item.ProductionRunProductBatchId = productionRunProductBatch.Id;
            await SaveProductionRunBoxAsync(item);
        }

        foreach (var item in recordsToUpdate)
        {
            item.ProductionRunProductBatchId = productionRunProductBatch.Id;
            await SaveProductionRunBoxAsync(item);
        }
    }

    /// <summary>
    /// Saves a single box, with no children of its own.
    /// </summary>
    public async Task SaveProductionRunBoxAsync(ProductionRunBox productionRunBox)
    {
        // Boxes reached through the sync always carry this id; the check matters when the method
        // is called directly.
        if (!productionRunBox.ProductionRunProductBatchId.HasValue)
        {
            throw new Exception("Produção sem ProductionRunProductBatchId");
        }

        if (!productionRunBox.Id.HasValue)
        {
            await _productionRunBoxRepository.AddAsync(productionRunBox);
        }
        else
        {
            await _productionRunBoxRepository.UpdateAsync(productionRunBox);
        }
    }

    /// <summary>
    /// Brings the run's supplies in line with the incoming list; each saved supply then syncs its
    /// own supply batches.
    /// </summary>
    private async Task SyncProductionRunSupplies(ProductionRun productionRun, List<ProductionRunSupply> productionRunSupplies)
    {
        var productionRunSuppliesInDb = await _productionRunSupplyRepository.GetByAsync<Guid?>(x => x.ProductionRunId, productionRun.Id.Value);

        var recordsToAdd = productionRunSupplies.Where(x => !x.Id.HasValue).ToList();
        var recordsToUpdate = productionRunSupplies.Where(x => x.Id.HasValue).ToList();
        // Removes stored supplies whose ids are not in the incoming list.
        var recordsToDelete = productionRunSuppliesInDb.ExceptBy(recordsToUpdate.Select(x => x.Id), x => x.Id).ToList();

        foreach (var item in recordsToDelete)
        {
            await _productionRunSupplyRepository.DeleteAsync(item);
        }

        foreach (var item in recordsToAdd)
        {
            item.ProductionRunId = productionRun.Id;
            await SaveProductionRunSupplyAsync(item);
        }

        foreach (var item in recordsToUpdate)
        {
            item.ProductionRunId = productionRun.Id;
            await SaveProductionRunSupplyAsync(item);
        }
    }

    /// <summary>
    /// Flattens five references, saves the supply, then syncs its supply batches.
    /// </summary>
    public async Task SaveProductionRunSupplyAsync(ProductionRunSupply productionRunSupply)
    {
        if (productionRunSupply.EggProducerSite != null)
        {
            productionRunSupply.EggProducerSiteId = productionRunSupply.EggProducerSite.Id;
            productionRunSupply.EggProducerSite = null;
        }

        if (productionRunSupply.Pavillion != null)
        {
            productionRunSupply.PavillionId = productionRunSupply.Pavillion.Id;
            productionRunSupply.Pavillion = null;
        }

        if (productionRunSupply.Supplier != null)
        {
            productionRunSupply.SupplierId = productionRunSupply.Supplier.Id;
            productionRunSupply.Supplier = null;
        }

        if (productionRunSupply.Lot != null)
        {
            productionRunSupply.LotId = productionRunSupply.Lot.Id;
            productionRunSupply.Lot = null;
        }

        if (productionRunSupply.ProductionRunSupplyStatus != null)
        {
            productionRunSupply.ProductionRunSupplyStatusId = productionRunSupply.ProductionRunSupplyStatus.Id;
            productionRunSupply.ProductionRunSupplyStatus = null;
        }

        // Same detach pattern as the other parents: null becomes an empty list, which deletes all
        // stored supply batches.
        var productionRunSupplyBatches = productionRunSupply.ProductionRunSupplyBatches ?? new List<ProductionRunSupplyBatch>();
        productionRunSupply.ProductionRunSupplyBatches = null;

        if (!productionRunSupply.Id.HasValue)
        {
            await _productionRunSupplyRepository.AddAsync(productionRunSupply);
        }
        else
        {
            await _productionRunSupplyRepository.UpdateAsync(productionRunSupply);
        }

        // Runs after the save so the supply's Id is available for its batches.
        await SyncProductionRunSupplyBatchesAsync(productionRunSupply, productionRunSupplyBatches);
    }
}
