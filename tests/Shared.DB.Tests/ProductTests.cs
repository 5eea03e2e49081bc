/*
 * Exercises the product side of IProductionRunService on a fresh Plant per test: adding, updating,
 * removing, starting, pausing and finishing run products. Each test builds its run through
 * Plant.ActiveRunAsync, changes it through the service and reloads it with LoadAsync to assert on
 * the saved state, such as production state codes, lanes and batch links. Refusals are checked by
 * their exact messages.
 */
using Shared.Common.Entities;
using Shared.Common.Interfaces;

namespace Shared.DB.Tests;

public class ProductTests
{
    [Fact]
    public async Task AddProductAsync_NeedsASupplyForItsLanesAndLinksTheActiveBatch()
    {
        await using Plant plant = await Plant.CreateAsync();
        Guid runId = await plant.CreateRunAsync();

        // A plain open run has no supply, so adding a product to it is refused.
        Exception refused = await Assert.ThrowsAnyAsync<Exception>(async () => await plant.Runs.AddProductAsync(runId, await plant.NewProductAsync()));
        Assert.Equal("Configurar Fornecimento primeiro", refused.Message);

        // A second run in the same plant with supply and product set up. Replenishment is skipped
        // because adding a product succeeds without it.
        var (activeRunId, batchId, productId) = await plant.ActiveRunAsync(replenish: false);
        ProductionRunProduct product = (await plant.LoadAsync(activeRunId)).ProductionRunProducts!.Single();
        Assert.Equal(productId, product.Id);
        // The product is expected to be linked to the run's single batch.
        Assert.Equal(batchId, product.ProductionRunProductBatches!.Single().ProductionBatchId);
        Assert.Equal([1, 2], product.Lanes);
    }

    [Fact]
    public async Task UpdateProductAsync_QueuesAPackagingChangeAndTakesChangedLanesFromTheOthers()
    {
        await using Plant plant = await Plant.CreateAsync();
        // Fully replenished so the product can be started before its packaging is changed. The
        // test expects that change to be queued, not applied.
        var (runId, _, productId) = await plant.ActiveRunAsync();
        await plant.Runs.StartProductAsync(runId, productId);
        // A second supply on zone B covers lanes 3 and 4, which lets a second product be added on
        // them.
        await plant.Runs.AddSupplyAsync(runId, await plant.NewSupplyAsync(zoneId: plant.ZoneB));
        await plant.Runs.AddProductAsync(runId, await plant.NewProductAsync("active", 3, 4));
        // A second packaging of the same product, with its own barcode and 12 per packaging.
        Guid newPackagingId = await plant.Get<IProductPackagingService>().SaveAsync(new ProductPackaging { ProductId = plant.Finished.Id, GTIN = "5601234567891", Quantity = 12 });

        ProductionRunProduct update = (await plant.LoadAsync(runId)).ProductionRunProducts!.Single(x => x.Id == productId);
        update.ProductPackaging = await plant.Get<IProductPackagingService>().FindByIdAsync(newPackagingId);
        await plant.Runs.UpdateProductAsync(runId, update);

        ProductionRunProduct updated = (await plant.LoadAsync(runId)).ProductionRunProducts!.Single(x => x.Id == productId);
        // The current packaging stays the seeded one, and the new one waits in
        // NextProductPackagingId.
        Assert.Equal(plant.Packaging.Id, updated.ProductPackagingId);
        Assert.Equal(newPackagingId, updated.NextProductPackagingId);

        // Taking lane 3 from the other product leaves that product with only lane 4.
        updated.Lanes = [1, 2, 3];
        await plant.Runs.UpdateProductAsync(runId, updated);

        List<ProductionRunProduct> products = (await plant.LoadAsync(runId)).ProductionRunProducts!;
        Assert.Equal([1, 2, 3], products.Single(x => x.Id == productId).Lanes);
        Assert.Equal([4], products.Single(x => x.Id != productId).Lanes);
    }

    [Fact]
    public async Task RemoveProductAsync_RemovesOnlyADraftProduct()
    {
        await using Plant plant = await Plant.CreateAsync();
        var (runId, _, activeProductId) = await plant.ActiveRunAsync(replenish: false);
        await plant.Runs.AddProductAsync(runId, await plant.NewProductAsync("draft"));
        // The draft is found as the product that is not the active one.
        Guid draftId = (await plant.LoadAsync(runId)).ProductionRunProducts!.Single(x => x.Id != activeProductId).Id!.Value;

        // Removing the active product is refused, and removing the draft then succeeds.
        Exception refused = await Assert.ThrowsAnyAsync<Exception>(() => plant.Runs.RemoveProductAsync(runId, activeProductId));
        Assert.Equal("Só é possivel remover produtos em rascunho", refused.Message);
        await plant.Runs.RemoveProductAsync(runId, draftId);

        Assert.Equal([activeProductId], (await plant.LoadAsync(runId)).ProductionRunProducts!.Select(x => x.Id!.Value));
    }

    [Fact]
    public async Task StartProductAsync_NeedsReplenishmentAndTakesTheLanesOfTheOthers()
    {
        await using Plant plant = await Plant.CreateAsync();
        var (runId, _, productId) = await plant.ActiveRunAsync(replenish: false);

        // Nothing has been replenished, so starting the product is refused.
        Exception refused = await Assert.ThrowsAnyAsync<Exception>(() => plant.Runs.StartProductAsync(runId, productId));
        Assert.Equal("Fornecimento insuficiente para iniciar produção", refused.Message);

        foreach (Product product in new[] { plant.RawEgg, plant.Carton, plant.BoxMaterial, plant.Ink })
        {
            // Five of each product is enough to start here, which is less than the seed's full
            // warehouse stock.
            await plant.Runs.AddReplenishmentAsync(runId, plant.WarehouseStock(product), 5);
        }

        await plant.Runs.StartProductAsync(runId, productId);
        // A second product on the same lanes 1 and 2. Starting it stops the first product and
        // leaves the first with no lanes.
        await plant.Runs.AddProductAsync(runId, await plant.NewProductAsync("active", 1, 2));
        Guid otherId = (await plant.LoadAsync(runId)).ProductionRunProducts!.Single(x => x.Id != productId).Id!.Value;
        await plant.Runs.StartProductAsync(runId, otherId);

        List<ProductionRunProduct> products = (await plant.LoadAsync(runId)).ProductionRunProducts!;
        ProductionRunProduct first = products.Single(x => x.Id == productId);
        ProductionRunProduct other = products.Single(x => x.Id == otherId);
        Assert.Equal("stopped", first.ProductionState!.Code);
        Assert.Empty(first.Lanes);
        Assert.Equal("inProgress", other.ProductionState!.Code);
        Assert.NotNull(other.StartDate);
        // The started product is linked to exactly one batch.
        Assert.Single(other.ProductionRunProductBatches!);
    }

    [Fact]
    public async Task StartAllProductsAsync_StartsEveryActiveProduct()
    {
        await using Plant plant = await Plant.CreateAsync();
        var (runId, _, productId) = await plant.ActiveRunAsync();
        // The first product is narrowed to lane 1 and the second is put on lane 2. After starting
        // all, the two still hold lanes 1 and 2 between them.
        await plant.Runs.UpdateProductAsync(runId, await WithLanesAsync(plant, runId, productId, 1));
        await plant.Runs.AddProductAsync(runId, await plant.NewProductAsync("active", 2));

        await plant.Runs.StartAllProductsAsync(runId);

        List<ProductionRunProduct> products = (await plant.LoadAsync(runId)).ProductionRunProducts!;
        Assert.All(products, x => Assert.Equal("inProgress", x.ProductionState!.Code));
        Assert.Equal([1, 2], products.SelectMany(x => x.Lanes).Order());
    }

    /// <summary>
    /// Loads the run, picks the product and replaces its lanes in memory only. The caller saves the
    /// change through UpdateProductAsync.
    /// </summary>
    private static async Task<ProductionRunProduct> WithLanesAsync(Plant plant, Guid runId, Guid productId, params int[] lanes)
    {
        ProductionRunProduct product = (await plant.LoadAsync(runId)).ProductionRunProducts!.Single(x => x.Id == productId);
        product.Lanes = [.. lanes];
        return product;
    }

    [Fact]
    public async Task PauseAndFinishProduct_SetTheStateAndADraftCannotFinish()
    {
        await using Plant plant = await Plant.CreateAsync();
        var (runId, _, productId) = await plant.ActiveRunAsync(replenish: false);
        await plant.Runs.AddProductAsync(runId, await plant.NewProductAsync("draft"));
        Guid draftId = (await plant.LoadAsync(runId)).ProductionRunProducts!.Single(x => x.Id != productId).Id!.Value;

        // The active product is paused first and then finished from the paused state.
        await plant.Runs.PauseProductAsync(runId, productId);
        Assert.Equal("paused", (await plant.LoadAsync(runId)).ProductionRunProducts!.Single(x => x.Id == productId).ProductionState!.Code);

        await plant.Runs.FinishProductAsync(runId, productId);
        // Finishing the draft is refused, and the finished product stays as it was.
        Exception refused = await Assert.ThrowsAnyAsync<Exception>(() => plant.Runs.FinishProductAsync(runId, draftId));

        Assert.Equal("Produto em rascunho", refused.Message);
        Assert.Equal("finished", (await plant.LoadAsync(runId)).ProductionRunProducts!.Single(x => x.Id == productId).ProductionState!.Code);
    }
}
