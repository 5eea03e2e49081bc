/*
 * Checks how production runs draw stock. Replenishments move stock from the warehouse to the run's
 * origin location, returns send it back or to breakage, and ProductionReplenishmentService works
 * out what a run still needs. Each test seeds a fresh Plant, moves stock through
 * IProductionRunService or the document services, and reads the result back as per-location
 * quantities from IInventoryService or as the replenishment models. The expected numbers follow
 * from the seeded warehouse stock of 10 raw eggs, 100 cartons, 20 box material and 5 ink.
 */
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Services;
using Shared.Common.Util;
using Shared.Common.ValueObjects;

namespace Shared.DB.Tests;

public class ReplenishmentTests
{
    [Fact]
    public async Task AddReplenishmentAsync_MovesStockToTheOriginAndRefusesAnotherProducerOrAnEarlierLayDate()
    {
        await using Plant plant = await Plant.CreateAsync();
        // No replenishment yet, so the warehouse still holds the 10 seeded raw eggs.
        var (runId, _, _) = await plant.ActiveRunAsync(replenish: false);
        // Two more lots of 4 each go into the warehouse, raising its raw eggs to 18. One lot is
        // from another producer and the other was laid three days before the run's lay date.
        StockLevelReference otherProducer = await plant.ReceiveRawEggLotAsync("PT002", plant.LayDate, 4);
        StockLevelReference olderLot = await plant.ReceiveRawEggLotAsync("PT001", plant.LayDate.AddDays(-3), 4);

        // Moves 6 raw eggs of the seeded lot to the origin, and the two refusals below move
        // nothing.
        await plant.Runs.AddReplenishmentAsync(runId, plant.WarehouseStock(plant.RawEgg), 6);
        Exception wrongProducer = await Assert.ThrowsAnyAsync<Exception>(() => plant.Runs.AddReplenishmentAsync(runId, otherProducer, 4));
        Exception wrongLayDate = await Assert.ThrowsAnyAsync<Exception>(() => plant.Runs.AddReplenishmentAsync(runId, olderLot, 4));

        Assert.Equal(6, await plant.StockAsync(plant.RawEgg, plant.Origin));
        // The 18 raw eggs in the warehouse minus the 6 moved leave 12.
        Assert.Equal(12, await plant.StockAsync(plant.RawEgg, plant.Warehouse));
        Assert.Equal("O produtor não pode ser diferente do definido para esta produção", wrongProducer.Message);
        Assert.Equal("A data de postura não pode ser anterior à data de postura definida para esta produção", wrongLayDate.Message);
    }

    [Fact]
    public async Task RawEggs_ComeFromTheActiveSupplyOnlyWhileOtherFarmsAndSystemsAreQueued()
    {
        await using Plant plant = await Plant.CreateAsync();
        // Two queued supplies from Producer2 are added after the cage supply of Producer1 is
        // active. The second one is also on the free-range system and zone B.
        var (runId, batchId, productId) = await plant.ActiveRunAsync(true,
            await plant.NewSupplyAsync(producer: plant.Producer2),
            await plant.NewSupplyAsync(producer: plant.Producer2, system: plant.FreeRange, zoneId: plant.ZoneB));
        await plant.Runs.StartProductAsync(runId, productId);
        string batchCode = (await plant.LoadAsync(runId)).ProductionBatches!.Single().BatchCode;

        // Confirms one box by the batch's code and the shared barcode. The batch's document is
        // then read back below.
        await plant.Runs.ConfirmBoxAsync(plant.EggGrader.Id!.Value, batchCode, Plant.Gtin, "AB000000001");

        Document document = (await plant.Get<IDocumentService>().FindByProductionBatchIdAsync(batchId, DocumentUtil.DocumentLPIncludes))!;
        DocumentLine eggs = document.DocumentLines!.Single(x => x.ProductId == plant.RawEgg.Id);
        // The test expects 60 raw eggs, all allocated to the seeded lot, while all three supplies
        // remain on the run.
        Assert.Equal(60, eggs.Quantity);
        Assert.Equal(plant.RawEggLot.Id, eggs.DocumentLineAllocations!.Single().LotId);
        Assert.Equal(3, (await plant.LoadAsync(runId)).ProductionRunSupplies!.Count);
    }

    [Fact]
    public async Task ReturnReplenishmentAsync_ReturnsTheQuantityAndWritesTheRestOffAsBreakage()
    {
        await using Plant plant = await Plant.CreateAsync();
        var (runId, _, _) = await plant.ActiveRunAsync();
        // Full replenishment has moved all 10 raw eggs to the origin, so the seeded stock
        // reference is pointed at the origin.
        StockLevelReference atOrigin = plant.WarehouseStock(plant.RawEgg);
        atOrigin.LocationId = plant.Origin.Id!.Value;

        // Asking for 11 exceeds the 10 at the origin, so the return is refused.
        Exception tooMuch = await Assert.ThrowsAnyAsync<Exception>(() => plant.Runs.ReturnReplenishmentAsync(runId, atOrigin, 11, plant.Warehouse.Id!.Value));
        // Returning 6 of the 10 sends 6 back to the warehouse and writes the remaining 4 off to
        // the breakage location.
        await plant.Runs.ReturnReplenishmentAsync(runId, atOrigin, 6, plant.Warehouse.Id!.Value);

        Assert.Equal("Quantidade a devolver é superior à quantidade disponível no nível de stock", tooMuch.Message);
        Assert.Equal(6, await plant.StockAsync(plant.RawEgg, plant.Warehouse));
        Assert.Equal(0, await plant.StockAsync(plant.RawEgg, plant.Origin));
        // A location that carries only the breakage id is enough here, because StockAsync reads
        // just the location id.
        Assert.Equal(4, await plant.StockAsync(plant.RawEgg, new Location { Id = Location.BreakageLossId }));
    }

    [Fact]
    public async Task ReturnAllReplenishmentsAsync_SendsBackOnlyWhatNothingNeeds()
    {
        await using Plant plant = await Plant.CreateAsync();
        var (runId, _, _) = await plant.ActiveRunAsync();
        Guid supplyId = (await plant.LoadAsync(runId)).ProductionRunSupplies!.Single().Id!.Value;
        // With the only supply removed, the run no longer needs the raw eggs at the origin.
        await plant.Runs.RemoveSupplyAsync(runId, supplyId);

        await plant.Runs.ReturnAllReplenishmentsAsync(runId);

        // All 10 raw eggs return to the warehouse, while the 100 cartons stay at the origin for
        // the still active product.
        Assert.Equal(10, await plant.StockAsync(plant.RawEgg, plant.Warehouse));
        Assert.Equal(0, await plant.StockAsync(plant.RawEgg, plant.Origin));
        Assert.Equal(100, await plant.StockAsync(plant.Carton, plant.Origin));
    }

    [Fact]
    public async Task CalculateReplenishments_ThrowsOnAShortageOfTheProductUnlessItsKindIsAllowed()
    {
        await using Plant plant = await Plant.CreateAsync();
        // Every product except raw eggs is replenished, 5 each.
        var (runId, _, productId) = await plant.ActiveRunAsync(replenish: false);
        foreach (Product product in new[] { plant.Carton, plant.BoxMaterial, plant.Ink })
        {
            await plant.Runs.AddReplenishmentAsync(runId, plant.WarehouseStock(product), 5);
        }

        ProductionReplenishmentService service = plant.Get<ProductionReplenishmentService>();
        ProductionRunModel run = new(await plant.LoadAsync(runId));

        // The last flag decides the outcome. When false, the raw egg shortage throws with the
        // product code in the message. When true, the raw egg is returned as required with no
        // stock lines.
        Exception shortage = await Assert.ThrowsAnyAsync<Exception>(() => service.CalculateReplenishmentsAsync(run, productId, false, false, false));
        List<ProductionReplenishmentModel> allowed = await service.CalculateReplenishmentsAsync(run, productId, false, false, true);
        // A null product gives the run-wide list, which the test expects to hold four required
        // entries.
        List<ProductionReplenishmentModel> withoutProduct = await service.CalculateReplenishmentsAsync(run, null, false, false, false);

        Assert.Contains("OVO-3", shortage.Message);
        // Even with the flag set, the missing raw eggs make the check fail.
        Assert.False(await service.HasNecessaryReplenishmentsAsync(run, productId, true));
        ProductionReplenishmentModel rawEgg = allowed.Single(x => x.Product.Id == plant.RawEgg.Id);
        Assert.True(rawEgg.IsRequired);
        Assert.Empty(rawEgg.Lines);
        Assert.Equal(run.ProductionRunSupplies.Single().Id!.Value, rawEgg.ProductionRunSupplyIds.Single());
        Assert.Equal(4, withoutProduct.Count(x => x.IsRequired));
    }

    [Fact]
    public async Task CalculateReplenishments_CountsConsumablesOnlyUnlessAllowedAndListsUnneededStock()
    {
        await using Plant plant = await Plant.CreateAsync();
        var (runId, _, productId) = await plant.ActiveRunAsync(replenish: false);
        // Only ink, the consumable, is left unreplenished.
        foreach (Product product in new[] { plant.RawEgg, plant.Carton, plant.BoxMaterial })
        {
            await plant.Runs.AddReplenishmentAsync(runId, plant.WarehouseStock(product), 5);
        }

        ProductionReplenishmentService service = plant.Get<ProductionReplenishmentService>();
        ProductionRunModel run = new(await plant.LoadAsync(runId));

        // With only the consumable missing, the check fails when the flag is off and passes when
        // it is on.
        Assert.False(await service.HasNecessaryReplenishmentsAsync(run, productId, false));
        Assert.True(await service.HasNecessaryReplenishmentsAsync(run, productId, true));

        // Pausing and then finishing leaves the run without an active product.
        await plant.Runs.PauseProductAsync(runId, productId);
        await plant.Runs.FinishProductAsync(runId, productId);
        List<ProductionReplenishmentModel> replenishments = await service.CalculateReplenishmentsAsync(new ProductionRunModel(await plant.LoadAsync(runId)), null, false, false, false);

        // With no active product, the test expects only raw eggs to be required, and cartons and
        // box material to be listed as stock that is not required.
        Assert.Equal([plant.RawEgg.Id], replenishments.Where(x => x.IsRequired).Select(x => x.Product.Id));
        Assert.Equal(new[] { plant.Carton.Id, plant.BoxMaterial.Id }.Order(), replenishments.Where(x => !x.IsRequired).Select(x => x.Product.Id).Order());
    }

    [Fact]
    public async Task StockLevels_AreSummedFromMovementsPerLotAndLeaveOutExpiredAndEmptyStock()
    {
        await using Plant plant = await Plant.CreateAsync();
        // A lot of 3 laid 30 days before the lay date, whose best-before date was yesterday.
        StockLevelReference expired = await plant.ReceiveRawEggLotAsync("PT001", plant.LayDate.AddDays(-30), 3, DateTime.Today.AddDays(-1));
        // Moves 4 of the seeded raw eggs to the origin, which leaves 6 in the warehouse.
        Document move = await plant.Get<StockMovementHelperService>().CreateMSDocumentAsync(plant.Series, plant.WarehouseStock(plant.RawEgg), 4, plant.Origin.Id!.Value, false);
        await plant.Get<IDocumentService>().SaveDocumentAsync(move);
        // Moves all 100 cartons, which leaves a zero level in the warehouse.
        Document moveAll = await plant.Get<StockMovementHelperService>().CreateMSDocumentAsync(plant.Series, plant.WarehouseStock(plant.Carton), 100, plant.Origin.Id!.Value, false);
        await plant.Get<IDocumentService>().SaveDocumentAsync(moveAll);
        IInventoryService inventory = plant.Get<IInventoryService>();

        List<StockLevel> all = await inventory.GetStockLevelsAsync(new() { LocationIds = [plant.Warehouse.Id!.Value, plant.Origin.Id!.Value] });
        // The two extra flags filter the result, so the expired lot and the zero carton level
        // appear in all but not in usable.
        List<StockLevel> usable = await inventory.GetStockLevelsAsync(new() { LocationIds = [plant.Warehouse.Id!.Value, plant.Origin.Id!.Value] }, true, true);
        // History of the seeded raw egg handling unit, expected to hold 3 movements. Its last
        // inbound movement names the warehouse as the counterpart location.
        List<StockMovement> history = await inventory.GetStockHistoryAsync(new() { HandlingUnitId = plant.HandlingUnits[plant.RawEgg.Id!.Value] });

        Assert.Contains(all, x => x.Lot?.Id == expired.LotId && x.Quantity == 3);
        Assert.Contains(all, x => x.Product.Id == plant.Carton.Id && x.Location.Id == plant.Warehouse.Id && x.Quantity == 0);
        Assert.DoesNotContain(usable, x => x.Lot?.Id == expired.LotId || x.Quantity == 0);
        Assert.Equal(6, usable.Single(x => x.Lot?.Id == plant.RawEggLot.Id && x.Location.Id == plant.Warehouse.Id).Quantity);
        Assert.Equal(4, usable.Single(x => x.Lot?.Id == plant.RawEggLot.Id && x.Location.Id == plant.Origin.Id).Quantity);
        Assert.Equal(3, history.Count);
        Assert.Equal(plant.Warehouse.Id, history.Last(x => x.Direction == Shared.Common.Enums.StockMovementDirection.in_).CounterpartLocationId);
    }
}
