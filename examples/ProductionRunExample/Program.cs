/*
 * Runs one production run end to end against a fresh SQLite file in the temp folder. It builds the
 * services through AddSharedDb, creates the schema and saves a minimal plant. It then drives
 * IProductionRunService through saving the run, adding and activating a supply, adding a product,
 * replenishing, boxing, confirming and finishing the batch, and finalizing. Each step uses ids
 * returned by or reloaded after the step before, so the calls must keep this order. Progress goes
 * to the console, and the program returns 0 on success or 1 after printing the message of any
 * exception.
 */
using Data.Context.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.Interfaces;
using Shared.Common.Registries;
using Shared.Common.Util;
using Shared.Common.ValueObjects;
using Shared.DB;

// One production run end to end through the library, on an SQLite file.
string databasePath = Path.Combine(Path.GetTempPath(), "production-run-example.db");
// Removes the file from an earlier run so that EnsureCreatedAsync builds the schema and seed rows
// from scratch; File.Delete does not throw when the file is absent.
File.Delete(databasePath);
// await using disposes the provider when the top-level program ends, after the scope below is
// disposed.
await using ServiceProvider provider = new ServiceCollection()
    .AddSharedDb(options => options.UseSqlite($"Data Source={databasePath}"))
    .BuildServiceProvider();
using IServiceScope scope = provider.CreateScope();
IServiceProvider services = scope.ServiceProvider;
AppDbContext db = services.GetRequiredService<AppDbContext>();
// Creates the tables and the reference rows that AppDbContext seeds with HasData; the run later
// looks up the seeded codes "open", "received" and "active".
await db.Database.EnsureCreatedAsync();

// The smallest plant a run needs: a grader with one zone, its main terminal, locations, a raw
// egg, a finished product boxed with one packing material, and raw eggs in the warehouse.
Series series = new() { Id = Guid.NewGuid(), Code = "S1" };
// The grader's single zone feeds lanes 1 and 2, which are the lanes the run product uses below;
// this zone's id is the one passed to the supply.
EggGrader eggGrader = new() { Id = Guid.NewGuid(), Code = "CL1", Zones = [new() { Id = Guid.NewGuid(), Lanes = [1, 2] }] };
Location warehouse = new() { Id = Guid.NewGuid(), Code = "ARM" };
Location origin = new() { Id = Guid.NewGuid(), Code = "ORIG" };
Location destination = new() { Id = Guid.NewGuid(), Code = "EXP" };
EggProductionSystem cage = new() { Id = Guid.NewGuid(), Code = "3" };
EggProducerSite producer = new() { Id = Guid.NewGuid(), Code = "PT001" };
UOM tray = new() { Id = Guid.NewGuid(), Code = "TAB", Factor = 30 };
UOM box = new() { Id = Guid.NewGuid(), Code = "CX", Factor = 12 };
EggSize sizeL = new() { Id = Guid.NewGuid(), Code = "L" };
// The product type, grade and defect ids are the fixed ids that AppDbContext seeds, so these rows
// rely on the seed already being in the database.
Product rawEgg = new() { Id = Guid.NewGuid(), Code = "OVO-3", Name = "Ovo cru", ProductTypeId = ProductType.RawEggId, UOMId = tray.Id, EggProductionSystemId = cage.Id, EggGradeId = EggGrade.AId };
Product dirty = new() { Id = Guid.NewGuid(), Code = "OVO-3-S", ProductTypeId = ProductType.RawEggId, UOMId = tray.Id, EggProductionSystemId = cage.Id, EggDefectId = EggDefect.DirtyId };
Product cracked = new() { Id = Guid.NewGuid(), Code = "OVO-3-F", ProductTypeId = ProductType.RawEggId, UOMId = tray.Id, EggProductionSystemId = cage.Id, EggDefectId = EggDefect.CrackedId };
Product carton = new() { Id = Guid.NewGuid(), Code = "CAIXA", Name = "Caixa", ProductTypeId = ProductType.PackingMaterialId, UOMId = UOM.BaseUnitId };
Product eggs = new() { Id = Guid.NewGuid(), Code = "OVOS-L", Name = "Ovos L", UOMId = UOM.BaseUnitId, ProductEggSizeMappings = [new() { Id = Guid.NewGuid(), EggSizeId = sizeL.Id }] };
// The GTIN is the code later passed to the box calls; each packaging unit holds 12 of OVOS-L and
// takes 1 CAIXA.
ProductPackaging packaging = new() { Id = Guid.NewGuid(), ProductId = eggs.Id, GTIN = "5600000000001", Quantity = 12, UOMId = box.Id, ProductPackagingLines = [new() { Id = Guid.NewGuid(), ProductId = carton.Id, Quantity = 1 }] };
Lot rawEggLot = new() { Id = Guid.NewGuid(), Code = "PT001-L1", ProductId = rawEgg.Id, LotTypeId = LotType.RawEggId, EggProducerCode = producer.Code, EggProductionSystemId = cage.Id, LayDate = DateTime.Today };
HandlingUnit eggPallet = new() { Id = Guid.NewGuid(), Code = "P1" };
HandlingUnit cartonPallet = new() { Id = Guid.NewGuid(), Code = "P2" };
// AddRange also adds the nested zones, egg size mappings and packaging lines. The main terminal
// links the grader to the series and the trade lot code algorithm, and the two inbound movements
// put 20 raw eggs on P1 and 50 cartons on P2 in the warehouse.
db.AddRange(series, eggGrader, warehouse, origin, destination, cage, producer, tray, box, sizeL, rawEgg, dirty, cracked, carton, eggs, packaging, rawEggLot, eggPallet, cartonPallet,
    new Terminal { Id = Guid.NewGuid(), Code = "T1", EggGraderId = eggGrader.Id, IsMainProduction = true, SeriesId = series.Id, TradeLotCodeAlgorithmKey = ProducerDateTradeLotCodeAlgorithm.AlgorithmKey },
    new StockMovement { Id = Guid.NewGuid(), Date = DateTime.Today, Direction = StockMovementDirection.in_, LocationId = warehouse.Id, ProductId = rawEgg.Id, LotId = rawEggLot.Id, HandlingUnitId = eggPallet.Id, Quantity = 20 },
    new StockMovement { Id = Guid.NewGuid(), Date = DateTime.Today, Direction = StockMovementDirection.in_, LocationId = warehouse.Id, ProductId = carton.Id, HandlingUnitId = cartonPallet.Id, Quantity = 50 });
await db.SaveChangesAsync();
// Empties the tracker after the write, as the AppDbContext summary describes, so later reads do
// not return these in-memory objects.
db.ChangeTracker.Clear();

IProductionRunService runs = services.GetRequiredService<IProductionRunService>();
IInventoryService inventory = services.GetRequiredService<IInventoryService>();
// Prints the stock at the run's origin; it is called before and after replenishing and after
// finalizing, so the output shows what moved.
async Task PrintOriginStockAsync(string when)
{
    List<StockLevel> levels = await inventory.GetStockLevelsAsync(new() { LocationIds = [origin.Id!.Value] }, enforceNonZeroQuantity: true);
    // Prints "none" for an empty list; otherwise prints each quantity with at most two decimals,
    // followed by the product code.
    Console.WriteLine($"Stock at the origin {when}: " + (levels.Count == 0 ? "none" : string.Join(", ", levels.Select(x => $"{x.Quantity:0.##} {x.Product.Code}"))));
}

try
{
    // Loaded once here and then searched by code when the product is added.
    List<ProductionState> states = await services.GetRequiredService<IProductionStateService>().GetAllAsync();
    // The origin also serves as the packing centre. First throws if the seeded "open" status is
    // missing, and the catch turns that into exit code 1.
    Guid runId = await runs.SaveAsync(new ProductionRun
    {
        Date = DateTime.Today,
        EggGraderId = eggGrader.Id,
        OriginLocationId = origin.Id,
        DestinationLocationId = destination.Id,
        PackingCenterLocationId = origin.Id,
        ProductionRunStatus = (await services.GetRequiredService<IProductionRunStatusService>().GetAllAsync()).First(x => x.Code == "open"),
    });
    Console.WriteLine($"Run saved: {runId}");

    await runs.AddSupplyAsync(runId, new ProductionRunSupply
    {
        ProductionRunSupplyStatus = (await services.GetRequiredService<IProductionRunSupplyStatusService>().GetAllAsync()).First(x => x.Code == "received"),
        InfeedTypeCode = InfeedTypeCode.Stock,
        EggProducerSiteId = producer.Id,
        EggProducerSite = producer,
        EggProductionSystemId = cage.Id,
        EggProductionSystem = cage,
        LayDate = DateTime.Today,
        ZoneIds = [eggGrader.Zones[0].Id!.Value],
    });
    // AddSupplyAsync returns no id, so the run is read back with its includes; Single throws
    // unless the run has exactly one supply.
    ProductionRun run = (await runs.FindByIdAsync(runId, ProductionRunUtil.Includes))!;
    Guid supplyId = run.ProductionRunSupplies!.Single().Id!.Value;
    await runs.ActivateSupplyAsync(runId, supplyId);
    // The batch is read only after activation, and Single expects exactly one batch.
    run = (await runs.FindByIdAsync(runId, ProductionRunUtil.Includes))!;
    ProductionBatch batch = run.ProductionBatches!.Single();
    Console.WriteLine($"Supply activated: batch {batch.BatchCode}, trade lot code {batch.TradeLotCode}");

    await runs.AddProductAsync(runId, new ProductionRunProduct { ProductId = eggs.Id, ProductPackagingId = packaging.Id, ProductionState = states.First(x => x.Code == "active"), Lanes = [1, 2] });
    await PrintOriginStockAsync("before");
    // Each call passes 10 for a warehouse stock level, identified by product, lot or pallet, and
    // location, out of the 20 raw eggs and 50 cartons received.
    await runs.AddReplenishmentAsync(runId, new StockLevelReference { ProductId = rawEgg.Id!.Value, LotId = rawEggLot.Id, HandlingUnitId = eggPallet.Id, LocationId = warehouse.Id!.Value }, 10);
    await runs.AddReplenishmentAsync(runId, new StockLevelReference { ProductId = carton.Id!.Value, HandlingUnitId = cartonPallet.Id, LocationId = warehouse.Id!.Value }, 10);
    await PrintOriginStockAsync("after replenishing");

    run = (await runs.FindByIdAsync(runId, ProductionRunUtil.Includes))!;
    // The run product id is known only after the run is read back, because AddProductAsync returns
    // nothing.
    await runs.StartProductAsync(runId, run.ProductionRunProducts!.Single().Id!.Value);
    // The simulated label call returns a box code. ConfirmBoxAsync then confirms that box by
    // grader, batch code and GTIN, and the manual call returns a second box code.
    string labelled = await runs.ReportBoxLabeledSimulatedAsync(runId, batch.Id!.Value, packaging.GTIN!);
    await runs.ConfirmBoxAsync(eggGrader.Id!.Value, batch.BatchCode, packaging.GTIN!, labelled);
    string confirmed = await runs.ConfirmBoxManualAsync(runId, batch.Id!.Value, packaging.GTIN!);
    Console.WriteLine($"Box labelled: {labelled}; boxes confirmed: {labelled}, {confirmed}");

    run = (await runs.FindByIdAsync(runId, ProductionRunUtil.Includes))!;
    // The run is read again to get the id of its single supply batch; the confirmations that
    // follow and FinishBatchAsync run in this order.
    await runs.ConfirmSupplyBatchAsync(runId, batch.Id!.Value, run.ProductionRunSupplies!.Single().ProductionRunSupplyBatches!.Single().Id!.Value, 2, 3);
    await runs.ConfirmBatchByproductsAsync(runId, batch.Id!.Value);
    await runs.ConfirmBatchFinishedProductsAsync(runId, batch.Id!.Value);
    await runs.FinishBatchAsync(runId, batch.Id!.Value);
    // The batch's document is looked up by batch id, with its lines; the null-forgiving operator
    // assumes the document exists by this point.
    Document document = (await services.GetRequiredService<IDocumentService>().FindByProductionBatchIdAsync(batch.Id!.Value, DocumentUtil.DocumentLPIncludes))!;
    Console.WriteLine($"Batch document {document.DocumentStatus!.Code}, {document.QuantityProduced:0} boxes produced:");
    foreach (DocumentLine line in document.DocumentLines!)
    {
        // Left-aligns the line type in 40 characters and the product code in 8, so the columns
        // line up.
        Console.WriteLine($"  {line.DocumentLineType,-40} {line.Product!.Code,-8} {line.Quantity:0.##} {line.UOM!.Code}");
    }

    await runs.FinalizeProductionRunAsync(runId, true);
    await PrintOriginStockAsync("after finalizing");
    // Reads the run once more to print its status code after finalizing.
    Console.WriteLine($"Run {(await runs.FindByIdAsync(runId, ProductionRunUtil.Includes))!.ProductionRunStatus!.Code}");
    return 0;
}
catch (Exception error)
{
    // Any failure in the steps above ends here; only the message is printed, and the program
    // returns 1.
    Console.Error.WriteLine($"Failed: {error.Message}");
    return 1;
}
