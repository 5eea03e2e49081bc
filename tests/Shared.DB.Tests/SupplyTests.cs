/*
 * Drives the supply queue of a production run through `plant.Runs` and checks the results by
 * reloading the run. The operations covered are adding, reordering, removing and activating
 * supplies. Activation is where the logic lies. It creates a production batch for a supply's
 * origin, or reuses the open one for the same origin. With two partitions it keeps one active
 * supply and batch for each. It refuses to switch to another origin until the current batch's
 * finished products are confirmed, and once they are, it closes that batch, opens a new one and
 * completes the old batch's document.
 */
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.Common.Util;

namespace Shared.DB.Tests;

public class SupplyTests
{
    [Fact]
    public async Task AddSupplyAsync_LeavesOnlyTheNewSupplyNext()
    {
        await using Plant plant = await Plant.CreateAsync();
        Guid runId = await plant.CreateRunAsync();
        // Only the later supply should keep `IsNext`, so adding one marked next clears the flag on
        // the supply that had it.
        await plant.Runs.AddSupplyAsync(runId, await plant.NewSupplyAsync("active", isNext: true));

        await plant.Runs.AddSupplyAsync(runId, await plant.NewSupplyAsync(producer: plant.Producer2, isNext: true));

        List<ProductionRunSupply> supplies = (await plant.LoadAsync(runId)).ProductionRunSupplies!;
        Assert.False(supplies.Single(x => x.EggProducerSiteId == plant.Producer1.Id).IsNext);
        Assert.True(supplies.Single(x => x.EggProducerSiteId == plant.Producer2.Id).IsNext);
    }

    [Fact]
    public async Task MoveSupplyDownAndUp_SwapSortOrdersAmongQueuedSupplies()
    {
        await using Plant plant = await Plant.CreateAsync();
        Guid runId = await plant.CreateRunAsync();
        // The active supply is created with sort order 5, yet the asserts below expect it to read
        // back as 0 and stay 0 through both moves.
        await plant.Runs.AddSupplyAsync(runId, await plant.NewSupplyAsync("active", sortOrder: 5));
        for (int sortOrder = 0; sortOrder < 3; sortOrder++)
        {
            await plant.Runs.AddSupplyAsync(runId, await plant.NewSupplyAsync(sortOrder: sortOrder));
        }

        List<ProductionRunSupply> supplies = (await plant.LoadAsync(runId)).ProductionRunSupplies!;
        // The three supplies created without a status come back as `received`. Ordering them by
        // sort order gives `queued[0..2]` with sort orders 0, 1 and 2.
        Guid[] queued = [.. supplies.Where(x => x.ProductionRunSupplyStatus!.Code == "received").OrderBy(x => x.SortOrder).Select(x => x.Id!.Value)];

        // Moving `queued[1]` down swaps its sort order with `queued[2]`, turning 0, 1, 2 into 0,
        // 2, 1. Moving it up again restores 0, 1, 2.
        await plant.Runs.MoveSupplyDownAsync(runId, queued[1]);
        Assert.Equal(new[] { 0, 0, 2, 1 }, await SortOrdersAsync(plant, runId, queued));

        await plant.Runs.MoveSupplyUpAsync(runId, queued[1]);
        Assert.Equal(new[] { 0, 0, 1, 2 }, await SortOrdersAsync(plant, runId, queued));
    }

    // The active supply's sort order, then those of the queued supplies in their first order.
    private static async Task<int[]> SortOrdersAsync(Plant plant, Guid runId, Guid[] queued)
    {
        // `Single` fails the test if more or fewer than one supply is active, or if a queued id is
        // missing.
        List<ProductionRunSupply> supplies = (await plant.LoadAsync(runId)).ProductionRunSupplies!;
        return [supplies.Single(x => x.ProductionRunSupplyStatus!.Code == "active").SortOrder,
            .. queued.Select(id => supplies.Single(x => x.Id == id).SortOrder)];
    }

    [Fact]
    public async Task RemoveSupplyAsync_DeletesTheSupply()
    {
        await using Plant plant = await Plant.CreateAsync();
        Guid runId = await plant.CreateRunAsync();
        await plant.Runs.AddSupplyAsync(runId, await plant.NewSupplyAsync());
        Guid supplyId = (await plant.LoadAsync(runId)).ProductionRunSupplies!.Single().Id!.Value;

        // The supply is removed by its id, which was read back from the store because the entity
        // passed to `AddSupplyAsync` is not used afterwards.
        await plant.Runs.RemoveSupplyAsync(runId, supplyId);

        Assert.Empty((await plant.LoadAsync(runId)).ProductionRunSupplies!);
    }

    [Fact]
    public async Task ActivateSupplyAsync_CreatesABatchThenReusesItForTheSameOrigin()
    {
        await using Plant plant = await Plant.CreateAsync();
        Guid runId = await plant.CreateRunAsync();
        await plant.Runs.AddSupplyAsync(runId, await plant.NewSupplyAsync(isNext: true));
        Guid firstId = (await plant.LoadAsync(runId)).ProductionRunSupplies!.Single().Id!.Value;

        // Activating the first supply of the run is expected to create its first batch.
        await plant.Runs.ActivateSupplyAsync(runId, firstId);

        ProductionRun run = await plant.LoadAsync(runId);
        ProductionBatch batch = run.ProductionBatches!.Single();
        // The batch code ends in sequence 1 for today's date, and the trade lot code starts with
        // the fixture's default producer code. The best-before date is the fixture's lay date plus
        // 28 days.
        Assert.Equal($"LP-{DateTime.Today:yyyyMMdd}-1", batch.BatchCode);
        Assert.Equal($"PT001{DateTime.Today:yyMMdd}", batch.TradeLotCode);
        Assert.Equal(plant.LayDate.AddDays(28), batch.BestBeforeDate);
        ProductionRunSupply first = run.ProductionRunSupplies!.Single();
        Assert.Equal("active", first.ProductionRunSupplyStatus!.Code);
        // Activation clears `IsNext` on the supply that was flagged as next.
        Assert.False(first.IsNext);
        Assert.Equal(batch.Id, first.ProductionRunSupplyBatches!.Single().ProductionBatchId);

        // This second supply has the same producer as the first, so activating it must reuse the
        // open batch instead of creating another.
        await plant.Runs.AddSupplyAsync(runId, await plant.NewSupplyAsync());
        Guid secondId = (await plant.LoadAsync(runId)).ProductionRunSupplies!.Single(x => x.Id != firstId).Id!.Value;
        await plant.Runs.ActivateSupplyAsync(runId, secondId);

        run = await plant.LoadAsync(runId);
        Assert.Equal(batch.Id, run.ProductionBatches!.Single().Id);
        // After the second activation only the second supply is listed, so the previously active
        // one no longer appears on the run.
        ProductionRunSupply second = run.ProductionRunSupplies!.Single();
        Assert.Equal(secondId, second.Id);
        Assert.Equal(batch.Id, second.ProductionRunSupplyBatches!.Single().ProductionBatchId);
    }

    [Fact]
    public async Task ActivateSupplyAsync_KeepsOneActiveSupplyPerPartitionEachOnItsOwnBatch()
    {
        // With two partitions, the second supply differs in producer, production system and zone,
        // so each activation is expected to get a batch of its own.
        await using Plant plant = await Plant.CreateAsync(partitions: 2);
        Guid runId = await plant.CreateRunAsync();
        await plant.Runs.AddSupplyAsync(runId, await plant.NewSupplyAsync());
        await plant.Runs.AddSupplyAsync(runId, await plant.NewSupplyAsync(producer: plant.Producer2, system: plant.FreeRange, zoneId: plant.ZoneB));
        foreach (ProductionRunSupply supply in (await plant.LoadAsync(runId)).ProductionRunSupplies!)
        {
            await plant.Runs.ActivateSupplyAsync(runId, supply.Id!.Value);
        }

        ProductionRun run = await plant.LoadAsync(runId);
        Assert.Equal(2, run.ProductionBatches!.Count);
        Assert.Equal(2, run.ProductionRunSupplies!.Count);
        Assert.All(run.ProductionRunSupplies!, x => Assert.Equal("active", x.ProductionRunSupplyStatus!.Code));
        // Comparing the sorted ids shows that the two supplies link to exactly the two batches,
        // each batch used by one supply.
        Assert.Equal(run.ProductionBatches!.Select(x => x.Id).Order(), run.ProductionRunSupplies!.Select(x => x.ProductionRunSupplyBatches!.Single().ProductionBatchId).Order());
    }

    [Fact]
    public async Task ActivateSupplyAsync_ReplacesTheBatchForAnotherOriginOnlyOnceItsGoodsAreConfirmed()
    {
        await using Plant plant = await Plant.CreateAsync();
        // `ActiveRunAsync` returns a run that already has an active supply, its batch and a
        // product using that batch.
        var (runId, batchId, productId) = await plant.ActiveRunAsync();
        await plant.Runs.AddSupplyAsync(runId, await plant.NewSupplyAsync(producer: plant.Producer2));
        Guid otherId = (await plant.LoadAsync(runId)).ProductionRunSupplies!.Single(x => x.EggProducerSiteId == plant.Producer2.Id).Id!.Value;

        // A supply from another producer cannot be activated while the current batch is
        // unconfirmed, and the message must match exactly.
        Exception refused = await Assert.ThrowsAnyAsync<Exception>(() => plant.Runs.ActivateSupplyAsync(runId, otherId));
        Assert.Equal("Lote de Produção não confirmado", refused.Message);

        await plant.Runs.ConfirmBatchFinishedProductsAsync(runId, batchId);
        await plant.Runs.ActivateSupplyAsync(runId, otherId);

        ProductionRun run = await plant.LoadAsync(runId);
        Assert.NotNull(run.ProductionBatches!.Single(x => x.Id == batchId).EndDateTime);
        ProductionBatch next = run.ProductionBatches!.Single(x => x.Id != batchId);
        // After confirmation, the new batch takes sequence 2 for the day and carries the second
        // producer's code. The old batch gets an end time.
        Assert.Equal($"LP-{DateTime.Today:yyyyMMdd}-2", next.BatchCode);
        Assert.Equal("PT002", next.EggProducerCode);
        Assert.Equal(otherId, run.ProductionRunSupplies!.Single().Id);
        // The existing product now has a product-batch row for both the old and the new batch.
        Assert.Equal(new[] { batchId, next.Id!.Value }.Order(), run.ProductionRunProducts!.Single().ProductionRunProductBatches!.Select(x => x.ProductionBatchId!.Value).Order());
        Document oldDocument = (await plant.Get<IDocumentService>().FindByProductionBatchIdAsync(batchId, DocumentUtil.DocumentLPIncludes))!;
        // The document found for the old batch is expected to be completed once that batch is
        // replaced.
        Assert.Equal("completed", oldDocument.DocumentStatus!.Code);
    }
}
