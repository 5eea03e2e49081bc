/*
 * Exercises the production-run repository reached through `plant.Runs` by saving, reloading and
 * checking a run's object graph. Each test builds its data through a fresh `Plant` fixture. That
 * fixture is disposed asynchronously at the end of the test. The tests cover three things:
 * inserting, updating and deleting nested children on save; refusing invalid runs with a message
 * naming the problem; and finding runs that are not yet finished.
 */
using Shared.Common.Entities;
using Shared.Common.Util;

namespace Shared.DB.Tests;

public class RunSaveTests
{
    [Fact]
    public async Task SaveAsync_StoresTheRunGraphAndDeletesWhatIsDropped()
    {
        await using Plant plant = await Plant.CreateAsync();
        Guid runId = await plant.CreateRunAsync();
        // The run is reloaded after every save, so each later change and assert works on what was
        // stored rather than on the objects the test edited itself.
        ProductionRun run = await plant.LoadAsync(runId);
        run.ProductionBatches!.Add(new ProductionBatch { BatchCode = "LP-1", TradeLotCode = "T1", ProductionDate = DateTime.Today, LotSequenceNumber = 1 });
        await plant.Runs.SaveAsync(run);

        run = await plant.LoadAsync(runId);
        ProductionRunProduct product = await plant.NewProductAsync();
        // The product batch refers to the production batch by id, which only exists once the first
        // save has stored that batch.
        product.ProductionRunProductBatches!.Add(new ProductionRunProductBatch
        {
            ProductionBatchId = run.ProductionBatches!.Single().Id,
            ProductionRunBoxes = [new ProductionRunBox { BoxCode = "AB000000001" }]
        });
        run.ProductionRunProducts!.Add(product);
        run.ProductionRunSupplies!.Add(await plant.NewSupplyAsync());
        await plant.Runs.SaveAsync(run);

        run = await plant.LoadAsync(runId);
        Assert.Equal("LP-1", run.ProductionBatches!.Single().BatchCode);
        Assert.Equal("AB000000001", run.ProductionRunProducts!.Single().ProductionRunProductBatches!.Single().ProductionRunBoxes!.Single().BoxCode);
        // A supply from `NewSupplyAsync` with no arguments is expected to read back with `ZoneA`
        // as its only zone.
        Assert.Equal([plant.ZoneA], run.ProductionRunSupplies!.Single().ZoneIds);

        // One save both drops the product and edits the batch, so deletion of removed children and
        // the update of kept ones are checked together.
        run.ProductionRunProducts!.Clear();
        run.ProductionBatches!.Single().TradeLotCode = "T2";
        await plant.Runs.SaveAsync(run);

        run = await plant.LoadAsync(runId);
        Assert.Empty(run.ProductionRunProducts!);
        Assert.Equal("T2", run.ProductionBatches!.Single().TradeLotCode);
        Assert.Single(run.ProductionRunSupplies!);
        // Looking the box up by its code shows that clearing the products also removed the boxes
        // nested under them.
        Assert.Null(await plant.Get<Shared.DB.Interfaces.IProductionRunBoxRepository>().FindByAsync(x => x.BoxCode, "AB000000001"));
    }

    /// <summary>
    /// Each case pairs a way to break the run with a piece of text the error message must contain.
    /// </summary>
    [Theory]
    [InlineData("grader", "classificadora")]
    [InlineData("origin", "local de origem")]
    [InlineData("lanes", "a linha 2")]
    public async Task SaveAsync_RefusesAnInvalidRunWithTheReason(string fault, string reason)
    {
        await using Plant plant = await Plant.CreateAsync();
        Guid runId = await plant.CreateRunAsync();
        ProductionRun run = await plant.LoadAsync(runId);
        switch (fault)
        {
            case "grader":
                run.EggGrader = null;
                run.EggGraderId = null;
                break;
            case "origin":
                run.OriginLocation = null;
                run.OriginLocationId = null;
                break;
            // The `lanes` case adds two in-progress products whose second and third arguments
            // share the value 2, the value named in the expected reason.
            default:
                run.ProductionRunProducts!.Add(await plant.NewProductAsync("inProgress", 1, 2));
                run.ProductionRunProducts!.Add(await plant.NewProductAsync("inProgress", 2, 3));
                break;
        }

        // Any exception type passes, so only the message text pins down which rule refused the
        // save.
        Exception error = await Assert.ThrowsAnyAsync<Exception>(() => plant.Runs.SaveAsync(run));

        Assert.Contains(reason, error.Message);
    }

    [Fact]
    public async Task UnfinishedRuns_AreFoundByGraderAndListed()
    {
        await using Plant plant = await Plant.CreateAsync();
        Guid finishedRunId = await plant.CreateRunAsync();
        await plant.Runs.FinalizeProductionRunAsync(finishedRunId, false);
        Guid openRunId = await plant.CreateRunAsync();

        // The open run is the only unfinished one, so looking it up by the fixture's grader must
        // return it and not the finalized run.
        ProductionRun? found = await plant.Runs.FindUnfinishedByEggGraderIdAsync(plant.EggGrader.Id!.Value, ProductionRunUtil.Includes);
        List<ProductionRun> unfinished = await plant.Runs.GetUnfinishedAsync();

        Assert.Equal(openRunId, found!.Id);
        Assert.Equal([openRunId], unfinished.Select(x => x.Id!.Value));
        // An unknown grader id yields null rather than an exception.
        Assert.Null(await plant.Runs.FindUnfinishedByEggGraderIdAsync(Guid.NewGuid()));
        Assert.Equal("finished", (await plant.LoadAsync(finishedRunId)).ProductionRunStatus!.Code);
    }
}
