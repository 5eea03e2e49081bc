/*
 * Integration tests for batch handling in production runs. Each test works on a fresh Plant
 * fixture whose seeded grader, products and locations it refers to. The tests drive the run
 * service through series selection, trade lot code changes, batch flags, supply confirmation,
 * batch finishing, run finalizing and grader commitment. Results are checked by reloading the run,
 * reading the batch's production document, or querying stock at a location.
 */
using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.Interfaces;
using Shared.Common.Util;

namespace Shared.DB.Tests;

public class BatchTests
{
    [Fact]
    public async Task DeduceProductionSeriesAsync_TakesTheMainTerminalSeries()
    {
        await using Plant plant = await Plant.CreateAsync();
        await using Plant withoutTerminal = await Plant.CreateAsync(withTerminal: false);

        // The plant with a terminal yields the series coded S1. For the plant created with
        // withTerminal: false, the same call throws.
        Series series = await plant.Runs.DeduceProductionSeriesAsync(plant.EggGrader.Id!.Value);

        Assert.Equal("S1", series.Code);
        await Assert.ThrowsAnyAsync<Exception>(() => withoutTerminal.Runs.DeduceProductionSeriesAsync(withoutTerminal.EggGrader.Id!.Value));
    }

    [Fact]
    public async Task ChangeBatchTradeLotCodeAsync_ChangesItUntilABoxIsLabelled()
    {
        await using Plant plant = await Plant.CreateAsync();
        var (runId, batchId, productId) = await plant.ActiveRunAsync();
        await plant.Runs.StartProductAsync(runId, productId);

        // The change is accepted while no box of the batch has been labelled.
        await plant.Runs.ChangeBatchTradeLotCodeAsync(runId, batchId, "TL-NEW");
        await plant.Runs.ReportBoxLabeledSimulatedAsync(runId, batchId, Plant.Gtin);
        // Once one simulated box is labelled, a second change is refused with the message checked
        // below, and the stored code remains TL-NEW.
        Exception refused = await Assert.ThrowsAnyAsync<Exception>(() => plant.Runs.ChangeBatchTradeLotCodeAsync(runId, batchId, "TL-LATE"));

        Assert.Equal("Já foram etiquetadas ou confirmadas caixas", refused.Message);
        Assert.Equal("TL-NEW", (await plant.LoadAsync(runId)).ProductionBatches!.Single().TradeLotCode);
    }

    [Fact]
    public async Task BatchFlags_AreStored()
    {
        await using Plant plant = await Plant.CreateAsync();
        var (runId, batchId, _) = await plant.ActiveRunAsync(replenish: false);

        await plant.Runs.SetBatchAwaitingConfirmationAsync(runId, batchId, true);
        await plant.Runs.ConfirmBatchByproductsAsync(runId, batchId);
        await plant.Runs.ConfirmBatchFinishedProductsAsync(runId, batchId);

        ProductionBatch batch = (await plant.LoadAsync(runId)).ProductionBatches!.Single();
        Assert.True(batch.IsAwaitingConfirmation && batch.ByproductsConfirmed && batch.FinishedGoodsConfirmed);
        // An unknown batch id makes the call throw rather than being ignored.
        await Assert.ThrowsAnyAsync<Exception>(() => plant.Runs.SetBatchAwaitingConfirmationAsync(runId, Guid.NewGuid(), true));
    }

    [Fact]
    public async Task ConfirmSupplyBatchAsync_BooksDirtyAndCrackedLotsOfEachBatchOfTheDay()
    {
        await using Plant plant = await Plant.CreateAsync();
        var (runId, batchId, _) = await plant.ActiveRunAsync();
        ProductionRun run = await plant.LoadAsync(runId);
        Guid supplyBatchId = run.ProductionRunSupplies!.Single().ProductionRunSupplyBatches!.Single().Id!.Value;
        string batchCode = run.ProductionBatches!.Single().BatchCode;

        // The arguments 3 and 2 are stored as CrackedQuantity 3 and DirtyQuantity 2. The byproduct
        // lots are keyed by the batch code, with 3 on the -D lot and 2 on the -I lot.
        await plant.Runs.ConfirmSupplyBatchAsync(runId, batchId, supplyBatchId, 3, 2);

        ProductionRunSupplyBatch supplyBatch = (await plant.LoadAsync(runId)).ProductionRunSupplies!.Single().ProductionRunSupplyBatches!.Single();
        Assert.True(supplyBatch.IsConfirmed);
        Assert.Equal((3m, 2m), (supplyBatch.CrackedQuantity, supplyBatch.DirtyQuantity));
        Assert.Equal(new Dictionary<string, decimal> { [$"{batchCode}-I"] = 2, [$"{batchCode}-D"] = 3 }, await ByproductsAsync(plant, batchId));

        // After the first batch's byproducts are confirmed, a supply from a second producer is
        // added and activated. This leaves the run with a second batch and a single supply, which
        // Single picks below.
        await plant.Runs.ConfirmBatchByproductsAsync(runId, batchId);
        await plant.Runs.AddSupplyAsync(runId, await plant.NewSupplyAsync(producer: plant.Producer2));
        await plant.Runs.ActivateSupplyAsync(runId, (await plant.LoadAsync(runId)).ProductionRunSupplies!.Single(x => x.EggProducerSiteId == plant.Producer2.Id).Id!.Value);
        run = await plant.LoadAsync(runId);
        ProductionBatch second = run.ProductionBatches!.Single(x => x.Id != batchId);
        await plant.Runs.ConfirmSupplyBatchAsync(runId, second.Id!.Value, run.ProductionRunSupplies!.Single().ProductionRunSupplyBatches!.Single().Id!.Value, 1, 1);

        // The second batch gets its own -I and -D lots of 1 each, named after its own batch code.
        Assert.Equal(new Dictionary<string, decimal> { [$"{second.BatchCode}-I"] = 1, [$"{second.BatchCode}-D"] = 1 }, await ByproductsAsync(plant, second.Id!.Value));
    }

    [Fact]
    public async Task ConfirmSupplyBatchAsync_AgainReplacesTheEarlierByproductsAndEggInputs()
    {
        await using Plant plant = await Plant.CreateAsync();
        var (runId, batchId, _) = await plant.ActiveRunAsync(replenish: false);
        // An accumulator supply linked to the same batch supplies the supply batch whose
        // confirmation is repeated below.
        ProductionRunSupply accumulator = await plant.NewSupplyAsync("active", infeed: InfeedTypeCode.Accumulator);
        accumulator.ProductionRunSupplyBatches!.Add(new ProductionRunSupplyBatch { ProductionBatchId = batchId });
        await plant.Runs.AddSupplyAsync(runId, accumulator);
        ProductionRun run = await plant.LoadAsync(runId);
        Guid supplyBatchId = run.ProductionRunSupplies!.Single(x => x.InfeedTypeCode == InfeedTypeCode.Accumulator).ProductionRunSupplyBatches!.Single().Id!.Value;
        string batchCode = run.ProductionBatches!.Single().BatchCode;

        await plant.Runs.ConfirmSupplyBatchAsync(runId, batchId, supplyBatchId, 3, 2);
        // Confirming again with 4 and 1 replaces the earlier 3 and 2 instead of adding to them.
        // The -I lot holds 1 and the -D lot holds 4, not 3 and 7.
        await plant.Runs.ConfirmSupplyBatchAsync(runId, batchId, supplyBatchId, 4, 1);

        Assert.Equal(new Dictionary<string, decimal> { [$"{batchCode}-I"] = 1, [$"{batchCode}-D"] = 4 }, await ByproductsAsync(plant, batchId));
        Document document = (await plant.Get<IDocumentService>().FindByProductionBatchIdAsync(batchId, DocumentUtil.DocumentLPIncludes))!;
        // The raw egg component supply line allocates from the -I and -D lots. Summed per lot
        // code, its quantities must show the same replaced values.
        Dictionary<string, decimal> eggInputs = document.DocumentLines!.Single(x => x.DocumentLineType == DocumentLineType.ComponentSupply && x.ProductId == plant.RawEgg.Id)
            .DocumentLineAllocations!.GroupBy(x => x.OutputLot!.Code).ToDictionary(x => x.Key, x => x.Sum(a => a.Quantity));
        Assert.Equal(new Dictionary<string, decimal> { [$"{batchCode}-I"] = 1, [$"{batchCode}-D"] = 4 }, eggInputs);
    }

    /// <summary>
    /// Maps each Result line of the batch document to its single allocated lot code and its
    /// quantity. A Result line with more than one allocation, or two Result lines on one lot, makes
    /// this throw.
    /// </summary>
    private static async Task<Dictionary<string, decimal>> ByproductsAsync(Plant plant, Guid batchId)
    {
        Document document = (await plant.Get<IDocumentService>().FindByProductionBatchIdAsync(batchId, DocumentUtil.DocumentLPIncludes))!;
        return document.DocumentLines!
            .Where(x => x.DocumentLineType == DocumentLineType.Result)
            .ToDictionary(x => x.DocumentLineAllocations!.Single().Lot!.Code, x => x.Quantity);
    }

    [Fact]
    public async Task FinishBatchAsync_NeedsConfirmationOfItsOutputThenConfirmsTheDocumentWithConsumables()
    {
        await using Plant plant = await Plant.CreateAsync();
        var (runId, batchId, productId) = await plant.ActiveRunAsync();
        await plant.Runs.StartProductAsync(runId, productId);
        await plant.Runs.ConfirmBoxManualAsync(runId, batchId, Plant.Gtin);
        await plant.Runs.ConfirmBoxManualAsync(runId, batchId, Plant.Gtin);

        // Two boxes are confirmed but the byproducts are not, so finishing is refused with the
        // message checked below. Both confirmations must come before the successful call.
        Exception refused = await Assert.ThrowsAnyAsync<Exception>(() => plant.Runs.FinishBatchAsync(runId, batchId));
        await plant.Runs.ConfirmBatchByproductsAsync(runId, batchId);
        await plant.Runs.ConfirmBatchFinishedProductsAsync(runId, batchId);
        await plant.Runs.FinishBatchAsync(runId, batchId);

        Assert.Equal("Subprodutos não confirmados", refused.Message);
        ProductionRun run = await plant.LoadAsync(runId);
        Assert.NotNull(run.ProductionBatches!.Single().EndDateTime);
        // Finishing leaves the run with no supplies and marks its product finished.
        Assert.Empty(run.ProductionRunSupplies!);
        Assert.Equal("finished", run.ProductionRunProducts!.Single().ProductionState!.Code);
        Document document = (await plant.Get<IDocumentService>().FindByProductionBatchIdAsync(batchId, DocumentUtil.DocumentLPIncludes))!;
        Assert.Equal("confirmed", document.DocumentStatus!.Code);
        DocumentLineAllocation ink = document.DocumentLines!.Single(x => x.DocumentLineType == DocumentLineType.ProductionBatchConsumableDocumentLine).DocumentLineAllocations!.Single();
        // The consumable ink allocation of 0.002 is tied to the batch's own lot code. The track's
        // ink stock reads 4.998 afterwards.
        Assert.Equal(0.002m, ink.Quantity);
        Assert.Equal(run.ProductionBatches!.Single().BatchCode, ink.OutputLot!.Code);
        Assert.Equal(4.998m, await plant.StockAsync(plant.Ink, plant.Track));
    }

    [Fact]
    public async Task FinalizeProductionRunAsync_FinishesTheRunAndReturnsWhatNothingNeeds()
    {
        await using Plant plant = await Plant.CreateAsync();
        var (keptRunId, _, _) = await plant.ActiveRunAsync();
        // The run finalized with false leaves 10 raw eggs at the origin, as checked below.
        await plant.Runs.FinalizeProductionRunAsync(keptRunId, false);
        // A second, independent Plant provides a separate run, so the two finalize flags can be
        // compared.
        await using Plant other = await Plant.CreateAsync();
        var (runId, batchId, _) = await other.ActiveRunAsync();
        await other.Runs.FinishBatchAsync(runId, batchId);

        // Finalized with true after its batch is finished, this run leaves 0 raw eggs at the
        // origin, 10 at the warehouse and 100 cartons there.
        await other.Runs.FinalizeProductionRunAsync(runId, true);

        Assert.Equal("finished", (await plant.LoadAsync(keptRunId)).ProductionRunStatus!.Code);
        Assert.Equal(10, await plant.StockAsync(plant.RawEgg, plant.Origin));
        Assert.Equal("finished", (await other.LoadAsync(runId)).ProductionRunStatus!.Code);
        Assert.Equal(0, await other.StockAsync(other.RawEgg, other.Origin));
        Assert.Equal(10, await other.StockAsync(other.RawEgg, other.Warehouse));
        Assert.Equal(100, await other.StockAsync(other.Carton, other.Warehouse));
    }

    [Fact]
    public async Task IsEggGraderCommittedAsync_IsFreeWithoutAnUnfinishedRunOrAnythingActive()
    {
        await using Plant plant = await Plant.CreateAsync();
        Guid eggGraderId = plant.EggGrader.Id!.Value;
        // A grader with no run is not committed.
        Assert.False(await plant.Runs.IsEggGraderCommittedAsync(eggGraderId));

        Guid runId = await plant.CreateRunAsync();
        // A newly created run without any supply still leaves the grader free.
        Assert.False(await plant.Runs.IsEggGraderCommittedAsync(eggGraderId));

        // Adding a next supply to that run commits the grader.
        await plant.Runs.AddSupplyAsync(runId, await plant.NewSupplyAsync(isNext: true));
        Assert.True(await plant.Runs.IsEggGraderCommittedAsync(eggGraderId));

        // After this run is finalized, the active run made by ActiveRunAsync commits the grader
        // again.
        await plant.Runs.FinalizeProductionRunAsync(runId, false);
        await plant.ActiveRunAsync(replenish: false);
        Assert.True(await plant.Runs.IsEggGraderCommittedAsync(eggGraderId));
    }
}
