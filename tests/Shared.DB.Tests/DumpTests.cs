using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.Common.Util;
using Xunit.Abstractions;

namespace Shared.DB.Tests;

public class DumpTests(ITestOutputHelper output)
{
    [Fact]
    public async Task Dump()
    {
        await using Plant plant = await Plant.CreateAsync();
        var (runId, batchId, productId) = await plant.ActiveRunAsync();
        await plant.Runs.StartProductAsync(runId, productId);
        string box = await plant.Runs.ConfirmBoxManualAsync(runId, batchId, Plant.Gtin);
        box = await plant.Runs.ConfirmBoxSimulatedAsync(runId, batchId, Plant.Gtin);
        output.WriteLine(box);
        ProductionRun run = await plant.LoadAsync(runId);
        var b = run.ProductionBatches!.Single();
        output.WriteLine($"{b.BatchCode} {b.TradeLotCode} {b.EggProducerCode} {b.EggProductionSystemId}");
        var supplyBatchId = run.ProductionRunSupplies!.Single().ProductionRunSupplyBatches!.Single().Id!.Value;
        await plant.Runs.ConfirmSupplyBatchAsync(runId, batchId, supplyBatchId, 3, 2);
        await plant.Runs.ConfirmBatchByproductsAsync(runId, batchId);
        await plant.Runs.ConfirmBatchFinishedProductsAsync(runId, batchId);
        await plant.Runs.FinishBatchAsync(runId, batchId);
        var doc = await plant.Get<IDocumentService>().FindByProductionBatchIdAsync(batchId, DocumentUtil.DocumentLPIncludes);
        output.WriteLine($"doc {doc!.DocumentStatus!.Code} produced {doc.QuantityProduced}");
        foreach (var l in doc.DocumentLines!)
        {
            output.WriteLine($" line {l.DocumentLineType} {l.Product!.Code} q={l.Quantity} uom={l.UOM?.Code} {l.UOMToMainNumerator}/{l.UOMToMainDenominator}");
            foreach (var a in l.DocumentLineAllocations!)
                output.WriteLine($"   alloc q={a.Quantity} lot={a.Lot?.Code} out={a.OutputLot?.Code} {a.OriginLocation?.Code}->{a.DestinationLocation?.Code} hu={a.OriginHandlingUnitId is not null} uom={a.UOM?.Code}");
        }
        foreach (var p in new[] { plant.RawEgg, plant.Carton, plant.BoxMaterial, plant.Ink, plant.Finished })
            output.WriteLine($"{p.Code}: wh={await plant.StockAsync(p, plant.Warehouse)} orig={await plant.StockAsync(p, plant.Origin)} dest={await plant.StockAsync(p, plant.Destination)} track={await plant.StockAsync(p, plant.Track)}");
        await plant.Runs.FinalizeProductionRunAsync(runId, true);
        foreach (var p in new[] { plant.RawEgg, plant.Carton, plant.BoxMaterial, plant.Ink, plant.Finished })
            output.WriteLine($"{p.Code}: wh={await plant.StockAsync(p, plant.Warehouse)} orig={await plant.StockAsync(p, plant.Origin)} dest={await plant.StockAsync(p, plant.Destination)}");
        run = await plant.LoadAsync(runId);
        output.WriteLine($"status {run.ProductionRunStatus!.Code} products {run.ProductionRunProducts!.Count} state {run.ProductionRunProducts![0].ProductionState!.Code} q={run.ProductionRunProducts[0].Quantity} supplies {run.ProductionRunSupplies!.Count}");
    }
}
