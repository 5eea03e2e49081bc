/*
 * Integration tests for reporting, confirming and preprinting boxes of a batch's product. They
 * cover repeated box codes, the code series given to simulated and manual boxes, and what a
 * confirmed box books on the batch document and in stock. Every test activates a run on a fresh
 * Plant and starts its product before touching any box.
 */
using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.Exceptions;
using Shared.Common.Interfaces;
using Shared.Common.Util;

namespace Shared.DB.Tests;

public class BoxTests
{
    [Fact]
    public async Task ReportBoxLabeled_AddsALabelledBoxOnceAndSimulatedCodesFollowEachOther()
    {
        await using Plant plant = await Plant.CreateAsync();
        var (runId, batchId, productId) = await plant.ActiveRunAsync();
        await plant.Runs.StartProductAsync(runId, productId);
        string batchCode = (await plant.LoadAsync(runId)).ProductionBatches!.Single().BatchCode;

        // Reporting by batch code returns the run that received the box. The second identical
        // report of AB000000001 adds nothing, so with two simulated boxes the count is 3, not 4.
        Assert.Equal(runId, await plant.Runs.ReportBoxLabeledAsync(plant.EggGrader.Id!.Value, batchCode, Plant.Gtin, "AB000000001"));
        await plant.Runs.ReportBoxLabeledAsync(plant.EggGrader.Id!.Value, batchCode, Plant.Gtin, "AB000000001");
        // Simulated codes count up as SM000000001, then SM000000002, separately from the AB code
        // reported before.
        Assert.Equal("SM000000001", await plant.Runs.ReportBoxLabeledSimulatedAsync(runId, batchId, Plant.Gtin));
        Assert.Equal("SM000000002", await plant.Runs.ReportBoxLabeledSimulatedAsync(runId, batchId, Plant.Gtin));

        ProductionRunProduct product = (await plant.LoadAsync(runId)).ProductionRunProducts!.Single();
        ProductionRunProductBatch productBatch = product.ProductionRunProductBatches!.Single();
        Assert.Equal(3, product.ReportedQuantity);
        Assert.Equal(3, productBatch.ReportedQuantity);
        Assert.All(productBatch.ProductionRunBoxes!, x => Assert.NotNull(x.LabeledAt));
    }

    [Fact]
    public async Task ConfirmBoxAsync_ConfirmsALabelledBoxWithoutReportingItAgain()
    {
        await using Plant plant = await Plant.CreateAsync();
        var (runId, batchId, productId) = await plant.ActiveRunAsync();
        await plant.Runs.StartProductAsync(runId, productId);
        string batchCode = (await plant.LoadAsync(runId)).ProductionBatches!.Single().BatchCode;
        await plant.Runs.ReportBoxLabeledAsync(plant.EggGrader.Id!.Value, batchCode, Plant.Gtin, "LB000000001");

        // Confirming the already labelled box raises Quantity to 1 while ReportedQuantity stays at
        // 1. The document then counts one produced box.
        await plant.Runs.ConfirmBoxAsync(plant.EggGrader.Id!.Value, batchCode, Plant.Gtin, "LB000000001");

        ProductionRunProduct product = (await plant.LoadAsync(runId)).ProductionRunProducts!.Single();
        Assert.Equal(1, product.ReportedQuantity);
        Assert.Equal(1, product.Quantity);
        Assert.NotNull(product.ProductionRunProductBatches!.Single().ProductionRunBoxes!.Single().ConfirmedAt);
        Assert.Equal(1, (await plant.Get<IDocumentService>().FindByProductionBatchIdAsync(batchId, DocumentUtil.DocumentLPIncludes))!.QuantityProduced);
    }

    [Fact]
    public async Task PreprintBoxesAsync_StoresConsecutiveManualCodesAndRefusesAnUnknownGtin()
    {
        await using Plant plant = await Plant.CreateAsync();
        var (runId, batchId, productId) = await plant.ActiveRunAsync();
        await plant.Runs.StartProductAsync(runId, productId);

        // Three preprinted codes take MN000000001 to MN000000003, so the next manual confirmation
        // continues at MN000000004. Preprinted boxes are manual and carry no LabeledAt.
        List<string> codes = await plant.Runs.PreprintBoxesAsync(runId, batchId, Plant.Gtin, 3);
        string next = await plant.Runs.ConfirmBoxManualAsync(runId, batchId, Plant.Gtin);

        Assert.Equal(["MN000000001", "MN000000002", "MN000000003"], codes);
        Assert.Equal("MN000000004", next);
        // A GTIN that no product of the run carries throws ProductionRunProductNotFoundException.
        await Assert.ThrowsAsync<ProductionRunProductNotFoundException>(() => plant.Runs.PreprintBoxesAsync(runId, batchId, "0000000000000", 1));
        List<ProductionRunBox> boxes = (await plant.LoadAsync(runId)).ProductionRunProducts!.Single().ProductionRunProductBatches!.Single().ProductionRunBoxes!;
        Assert.All(boxes.Where(x => codes.Contains(x.BoxCode)), x => Assert.True(x.IsManual && x.LabeledAt is null));
    }

    [Fact]
    public async Task ConfirmBox_BooksTheBoxOnTheBatchDocumentOnceInEachForm()
    {
        await using Plant plant = await Plant.CreateAsync();
        var (runId, batchId, productId) = await plant.ActiveRunAsync();
        await plant.Runs.StartProductAsync(runId, productId);
        string batchCode = (await plant.LoadAsync(runId)).ProductionBatches!.Single().BatchCode;

        // Confirming a box that was never reported still books it. The document gets one finished
        // line on the batch lot and component lines of 60 raw eggs from the raw egg lot, 10
        // cartons and 2 box material. Stock then reads 8 raw eggs at the origin and 10 finished at
        // the destination.
        Assert.Equal(runId, await plant.Runs.ConfirmBoxAsync(plant.EggGrader.Id!.Value, batchCode, Plant.Gtin, "AB000000001"));
        Document document = (await plant.Get<IDocumentService>().FindByProductionBatchIdAsync(batchId, DocumentUtil.DocumentLPIncludes))!;
        DocumentLine finished = document.DocumentLines!.Single(x => x.DocumentLineType == DocumentLineType.ProductionBatchConsumptionDocumentLine);
        Assert.Equal(1, finished.Quantity);
        Assert.Equal(batchCode, finished.DocumentLineAllocations!.Single().Lot!.Code);
        Assert.Equal(60, Component(document, plant.RawEgg).Quantity);
        Assert.Equal(plant.RawEggLot.Id, Component(document, plant.RawEgg).DocumentLineAllocations!.Single().LotId);
        Assert.Equal(10, Component(document, plant.Carton).Quantity);
        Assert.Equal(2, Component(document, plant.BoxMaterial).Quantity);
        Assert.Equal(8, await plant.StockAsync(plant.RawEgg, plant.Origin));
        Assert.Equal(10, await plant.StockAsync(plant.Finished, plant.Destination));

        // Repeating AB000000001 books nothing new. One manual and one simulated box bring every
        // count to 3 and raw eggs to 180, which is 60 per box.
        Assert.Equal(runId, await plant.Runs.ConfirmBoxAsync(plant.EggGrader.Id!.Value, batchCode, Plant.Gtin, "AB000000001"));
        Assert.Equal("MN000000001", await plant.Runs.ConfirmBoxManualAsync(runId, batchId, Plant.Gtin));
        Assert.Equal("SM000000001", await plant.Runs.ConfirmBoxSimulatedAsync(runId, batchId, Plant.Gtin));

        ProductionRunProduct product = (await plant.LoadAsync(runId)).ProductionRunProducts!.Single();
        Assert.Equal(3, product.Quantity);
        Assert.Equal(3, product.ReportedQuantity);
        Assert.Equal(3, product.ProductionRunProductBatches!.Single().Quantity);
        document = (await plant.Get<IDocumentService>().FindByProductionBatchIdAsync(batchId, DocumentUtil.DocumentLPIncludes))!;
        Assert.Equal(3, document.QuantityProduced);
        Assert.Equal(180, Component(document, plant.RawEgg).Quantity);
    }

    [Fact]
    public async Task ConfirmBox_SplitsTheEggsInTheBoxEvenlyOverEveryEggSource()
    {
        await using Plant plant = await Plant.CreateAsync();
        var (runId, batchId, productId) = await plant.ActiveRunAsync();
        // Two extra accumulator supplies on the same batch, one per pavilion, give three egg
        // sources together with the original supply.
        foreach (Location pavillion in new[] { plant.Warehouse, plant.Destination })
        {
            ProductionRunSupply accumulator = await plant.NewSupplyAsync("active", infeed: InfeedTypeCode.Accumulator);
            accumulator.PavillionId = pavillion.Id;
            accumulator.ProductionRunSupplyBatches!.Add(new ProductionRunSupplyBatch { ProductionBatchId = batchId });
            await plant.Runs.AddSupplyAsync(runId, accumulator);
        }

        await plant.Runs.StartProductAsync(runId, productId);
        await plant.Runs.ConfirmBoxManualAsync(runId, batchId, Plant.Gtin);

        Document document = (await plant.Get<IDocumentService>().FindByProductionBatchIdAsync(batchId, DocumentUtil.DocumentLPIncludes))!;
        List<DocumentLineAllocation> eggInputs = Component(document, plant.RawEgg).DocumentLineAllocations!;
        Assert.Equal(60, eggInputs.Sum(x => x.Quantity));
        // The 60 eggs of one box split into 20 for each of the three sources. Two of the
        // allocations share today's PT001 lot code.
        Assert.Equal([20m, 20m, 20m], eggInputs.Select(x => x.Quantity));
        Assert.Equal(2, eggInputs.Count(x => x.Lot!.Code == $"PT001-{DateTime.Today:yyyyMMdd}"));
    }

    /// <summary>
    /// Returns the batch document's single component supply line for the product, and throws if
    /// there is none or more than one.
    /// </summary>
    private static DocumentLine Component(Document document, Product product)
    {
        return document.DocumentLines!.Single(x => x.DocumentLineType == DocumentLineType.ComponentSupply && x.ProductId == product.Id);
    }
}
