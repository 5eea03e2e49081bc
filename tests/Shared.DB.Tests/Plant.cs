/*
 * Builds a test plant: an in-memory SQLite database on one connection, the services registered by
 * AddSharedDb resolved from a single scope, and seeded entities exposed as properties. Only an
 * instance from CreateAsync has its connection, provider and scope set, because it opens the
 * connection, creates the schema, seeds and saves before any helper runs. The helpers then build
 * unsaved run parts, drive IProductionRunService through the usual setup order and read stock back
 * through IInventoryService. Disposal closes the connection last, which discards the database.
 */
using Data.Context.DbContexts;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.Interfaces;
using Shared.Common.Registries;
using Shared.Common.Util;
using Shared.Common.ValueObjects;
using Shared.DB;

namespace Shared.DB.Tests;

/// <summary>
/// A small plant on an in-memory SQLite database, with the services built by AddSharedDb: an
/// egg grader (zones A and B, lanes 1-2 and 3-4, one track with an ink consumable), its main
/// terminal, locations, products with BOM and packaging, and stock in the warehouse.
/// </summary>
public sealed class Plant : IAsyncDisposable
{
    /// <summary>
    /// Barcode shared by the seeded packaging and by tests that confirm boxes against it, so both
    /// sides must use this constant.
    /// </summary>
    public const string Gtin = "5601234567890";

    /// <summary>
    /// A SQLite in-memory database lives only while a connection to it is open, so this one
    /// connection is opened in CreateAsync, handed to EF Core and kept open until DisposeAsync.
    /// </summary>
    private readonly SqliteConnection _connection = new("Data Source=:memory:");
    private ServiceProvider _provider = null!;
    /// <summary>
    /// Every Get resolves from this single scope, so scoped services are shared by all helper calls
    /// and tests for the plant's whole lifetime.
    /// </summary>
    private IServiceScope _scope = null!;

    /// <summary>
    /// Runs resolves again on each access through Get, and GetRequiredService throws when the
    /// service is not registered.
    /// </summary>
    public IProductionRunService Runs => Get<IProductionRunService>();
    public T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// These entities get their ids here, when the plant is constructed, and Seed inserts them, so
    /// tests can compare against them by id after the seed is saved.
    /// </summary>
    public EggGrader EggGrader { get; } = new() { Id = Guid.NewGuid(), Code = "CL1" };
    public Guid ZoneA { get; } = Guid.NewGuid();
    public Guid ZoneB { get; } = Guid.NewGuid();
    public Series Series { get; } = new() { Id = Guid.NewGuid(), Code = "S1" };
    public Location Warehouse { get; } = new() { Id = Guid.NewGuid(), Code = "ARM" };
    public Location Origin { get; } = new() { Id = Guid.NewGuid(), Code = "ORIG" };
    public Location Destination { get; } = new() { Id = Guid.NewGuid(), Code = "EXP" };
    public Location PackingCenter { get; } = new() { Id = Guid.NewGuid(), Code = "CE" };
    public Location Track { get; } = new() { Id = Guid.NewGuid(), Code = "T1", IsVirtual = true, EggGraderTrackNum = 1 };
    public EggProductionSystem Cage { get; } = new() { Id = Guid.NewGuid(), Code = "3" };
    public EggProductionSystem FreeRange { get; } = new() { Id = Guid.NewGuid(), Code = "1" };
    public EggProducerSite Producer1 { get; } = new() { Id = Guid.NewGuid(), Code = "PT001" };
    public EggProducerSite Producer2 { get; } = new() { Id = Guid.NewGuid(), Code = "PT002" };
    public Product RawEgg { get; private set; } = null!;
    public Product Finished { get; private set; } = null!;
    public Product Carton { get; private set; } = null!;
    public Product BoxMaterial { get; private set; } = null!;
    public Product Ink { get; private set; } = null!;
    public ProductPackaging Packaging { get; private set; } = null!;
    public BOM Bom { get; private set; } = null!;
    public Lot RawEggLot { get; private set; } = null!;
    /// <summary>
    /// Maps a product id to the handling unit of its first receipt into the warehouse, and
    /// WarehouseStock reads from it.
    /// </summary>
    public Dictionary<Guid, Guid> HandlingUnits { get; } = new();
    /// <summary>
    /// Yesterday's date, carried by the seeded raw egg lot and given by NewSupplyAsync to every
    /// supply it builds.
    /// </summary>
    public DateTime LayDate { get; } = DateTime.Today.AddDays(-1);

    /// <summary>
    /// When partitions is greater than 1, zone B moves into partition 1. When withTerminal is
    /// false, the grader gets no main-production terminal.
    /// </summary>
    public static async Task<Plant> CreateAsync(int partitions = 1, bool withTerminal = true)
    {
        // The default constructor only initializes fields, and the provider and scope stay null
        // until the steps below run.
        Plant plant = new();
        // Opened before the provider is built so EF Core uses this already open connection, and
        // the in-memory database persists across every context that uses it.
        await plant._connection.OpenAsync();
        plant._provider = new ServiceCollection()
            .AddSharedDb(options => options.UseSqlite(plant._connection))
            .BuildServiceProvider();
        plant._scope = plant._provider.CreateScope();
        AppDbContext db = plant.Get<AppDbContext>();
        // EnsureCreatedAsync builds the schema from the EF Core model on the empty database.
        await db.Database.EnsureCreatedAsync();
        plant.Seed(db, partitions, withTerminal);
        await db.SaveChangesAsync();
        // Detaches the seeded objects so later queries in the same context return freshly loaded
        // instances, not the objects held in the plant's properties.
        db.ChangeTracker.Clear();
        return plant;
    }

    private void Seed(AppDbContext db, int partitions, bool withTerminal)
    {
        // Units and their factors: 30 per tray, 6 per pack and 60 per box.
        UOM tray = new() { Id = Guid.NewGuid(), Code = "TAB", Factor = 30 };
        UOM pack = new() { Id = Guid.NewGuid(), Code = "EMB6", Factor = 6 };
        UOM box = new() { Id = Guid.NewGuid(), Code = "CX", Factor = 60 };
        ProductType finishedType = new() { Id = Guid.NewGuid(), Code = "finishedproduct" };
        ProductType consumableType = new() { Id = Guid.NewGuid(), Code = "consumable" };
        EggSize sizeM = new() { Id = Guid.NewGuid(), Code = "M" };

        // Local product factory. The code doubles as the name, and the system, grade and defect
        // stay null when not given.
        Product Make(string code, Guid typeId, Guid uomId, EggProductionSystem? eps = null, Guid? gradeId = null, Guid? defectId = null) => new()
        {
            Id = Guid.NewGuid(), Code = code, Name = code, ProductTypeId = typeId, UOMId = uomId,
            EggProductionSystemId = eps?.Id, EggGradeId = gradeId, EggDefectId = defectId
        };
        // The raw egg is on trays, in the cage system, at grade A. The freeRangeEgg, dirty and
        // cracked products below vary it by system or by defect, and they stay local to the seed.
        RawEgg = Make("OVO-3", ProductType.RawEggId, tray.Id!.Value, Cage, EggGrade.AId);
        Carton = Make("CARTAO6", ProductType.PackingMaterialId, UOM.BaseUnitId);
        BoxMaterial = Make("CAIXA", ProductType.PackingMaterialId, UOM.BaseUnitId);
        Ink = Make("TINTA", consumableType.Id!.Value, UOM.BaseUnitId);
        Finished = Make("OVOS-M6", finishedType.Id!.Value, pack.Id!.Value);
        Finished.ProductEggSizeMappings.Add(new ProductEggSizeMapping { Id = Guid.NewGuid(), EggSizeId = sizeM.Id });
        // Packaging of the finished product: 10 in the box unit under the shared barcode, with a
        // line consuming 2 of the box material.
        Packaging = new ProductPackaging { Id = Guid.NewGuid(), ProductId = Finished.Id, GTIN = Gtin, Quantity = 10, UOMId = box.Id };
        Packaging.ProductPackagingLines.Add(new ProductPackagingLine { Id = Guid.NewGuid(), ProductId = BoxMaterial.Id, Quantity = 2 });
        // The finished product's BOM takes 6 fresh eggs plus one carton.
        Bom = new BOM { Id = Guid.NewGuid(), ProductId = Finished.Id, FreshEggQuantity = 6 };
        Bom.Lines.Add(new BOMLine { Id = Guid.NewGuid(), ProductId = Carton.Id, ProductQuantity = 1 });
        Product freeRangeEgg = Make("OVO-1", ProductType.RawEggId, tray.Id!.Value, FreeRange, EggGrade.AId);
        Product dirty = Make("OVO-3-SUJO", ProductType.RawEggId, tray.Id!.Value, Cage, null, EggDefect.DirtyId);
        Product cracked = Make("OVO-3-FISSURADO", ProductType.RawEggId, tray.Id!.Value, Cage, null, EggDefect.CrackedId);
        dirty.ProductEggSizeMappings.Add(new ProductEggSizeMapping { Id = Guid.NewGuid(), EggSizeId = sizeM.Id });
        cracked.ProductEggSizeMappings.Add(new ProductEggSizeMapping { Id = Guid.NewGuid(), EggSizeId = sizeM.Id });

        // Track is a virtual location on grader track 1. The printer below sits on that track, and
        // 5 ink units are received onto it.
        Track.EggGraderId = EggGrader.Id;
        EggGrader.Zones.Add(new EggGraderZone { Id = ZoneA, Partition = 0, Lanes = [1, 2] });
        // With the default single partition, both zones share partition 0.
        EggGrader.Zones.Add(new EggGraderZone { Id = ZoneB, Partition = partitions > 1 ? 1 : 0, Lanes = [3, 4] });
        EggGraderEquipment printer = new() { Id = Guid.NewGuid(), EggGraderTrack = 1 };
        printer.EggGraderEquipmentConsumables.Add(new EggGraderEquipmentConsumable { Id = Guid.NewGuid(), ProductId = Ink.Id, UOMId = UOM.BaseUnitId });
        EggGrader.EggGraderEquipments.Add(printer);

        // Raw egg lot of Producer1 laid on LayDate. WarehouseStock uses it as the lot for raw
        // eggs.
        RawEggLot = new Lot
        {
            Id = Guid.NewGuid(), Code = "PT001-L1", ProductId = RawEgg.Id, LotTypeId = LotType.RawEggId,
            EggProducerCode = Producer1.Code, EggProductionSystemId = Cage.Id, LayDate = LayDate
        };

        // Everything is added as one graph and saved by CreateAsync. Adding the grader also brings
        // its zones and equipment, and the products bring their mappings, packaging lines and BOM
        // lines.
        db.AddRange(tray, pack, box, finishedType, consumableType, sizeM, Series, Warehouse, Origin, Destination, PackingCenter, Track,
            Cage, FreeRange, freeRangeEgg, Producer1, Producer2, RawEgg, Carton, BoxMaterial, Ink, Finished, Packaging, Bom, dirty, cracked,
            EggGrader, RawEggLot);
        if (withTerminal)
        {
            db.Add(new Terminal { Id = Guid.NewGuid(), Code = "T-MAIN", EggGraderId = EggGrader.Id, IsMainProduction = true, SeriesId = Series.Id, TradeLotCodeAlgorithmKey = ProducerDateTradeLotCodeAlgorithm.AlgorithmKey });
        }

        // Seeded stock: 10 raw eggs on RawEggLot, 100 cartons, 20 box material and 5 ink in the
        // warehouse, plus another 5 ink on the track. ActiveRunAsync replenishes exactly these
        // warehouse quantities.
        Receive(db, RawEgg, Warehouse, 10, RawEggLot);
        Receive(db, Carton, Warehouse, 100);
        Receive(db, BoxMaterial, Warehouse, 20);
        Receive(db, Ink, Warehouse, 5);
        Receive(db, Ink, Track, 5);
    }

    // Stock received into a location on a handling unit of its own.
    private Guid Receive(AppDbContext db, Product product, Location location, decimal quantity, Lot? lot = null)
    {
        // The handling unit code joins the product, location and lot codes, for example
        // HU-OVO-3-ARM-PT001-L1 for the seeded raw egg lot.
        HandlingUnit handlingUnit = new() { Id = Guid.NewGuid(), Code = $"HU-{product.Code}-{location.Code}-{lot?.Code}" };
        // Only warehouse receipts are recorded. TryAdd keeps the first handling unit per product,
        // so a later receipt through ReceiveRawEggLotAsync still leaves WarehouseStock pointing at
        // the seeded one.
        if (location == Warehouse)
        {
            HandlingUnits.TryAdd(product.Id!.Value, handlingUnit.Id!.Value);
        }

        // The stock exists only as an inbound movement on the new handling unit, dated two days
        // back. Nothing is saved until the caller runs SaveChangesAsync.
        db.AddRange(handlingUnit, new StockMovement
        {
            Id = Guid.NewGuid(), Date = DateTime.Now.AddDays(-2), Direction = StockMovementDirection.in_, LocationId = location.Id,
            ProductId = product.Id, LotId = lot?.Id, HandlingUnitId = handlingUnit.Id, Quantity = quantity
        });
        return handlingUnit.Id!.Value;
    }

    /// <summary>A raw egg lot of a producer received into the warehouse.</summary>
    public async Task<StockLevelReference> ReceiveRawEggLotAsync(string producerCode, DateTime layDate, decimal quantity, DateTime? bestBeforeDate = null)
    {
        // The lot code joins the producer code and the lay date in yyyyMMdd form. The lot always
        // uses RawEgg and the cage system, whatever the producer.
        AppDbContext db = Get<AppDbContext>();
        Lot lot = new()
        {
            Id = Guid.NewGuid(), Code = $"{producerCode}-{layDate:yyyyMMdd}", ProductId = RawEgg.Id, LotTypeId = LotType.RawEggId,
            EggProducerCode = producerCode, EggProductionSystemId = Cage.Id, LayDate = layDate, BestBeforeDate = bestBeforeDate
        };
        db.Add(lot);
        Guid handlingUnitId = Receive(db, RawEgg, Warehouse, quantity, lot);
        // Saved and detached right away, as the seed is, so the returned reference points at
        // persisted rows.
        await db.SaveChangesAsync();
        db.ChangeTracker.Clear();
        // The reference names the new handling unit in the warehouse, not the seeded one.
        return new StockLevelReference { ProductId = RawEgg.Id!.Value, LotId = lot.Id, HandlingUnitId = handlingUnitId, LocationId = Warehouse.Id!.Value };
    }

    /// <summary>
    /// Loads the whole set untracked and matches the Code property by reflection with ordinal
    /// string equality. It throws when T has no Code property or when no row has the code, so every
    /// status code a test passes must exist in the database.
    /// </summary>
    public async Task<T> CodedAsync<T>(string code) where T : BaseEntity
    {
        return (await Get<AppDbContext>().Set<T>().AsNoTracking().ToListAsync()).First(x => (string)typeof(T).GetProperty("Code")!.GetValue(x)! == code);
    }

    public async Task<Guid> CreateRunAsync()
    {
        // Saves a new run dated today on the seeded grader and locations, in the open status, and
        // returns the id from SaveAsync.
        return await Runs.SaveAsync(new ProductionRun
        {
            Date = DateTime.Today,
            EggGraderId = EggGrader.Id,
            OriginLocationId = Origin.Id,
            DestinationLocationId = Destination.Id,
            PackingCenterLocationId = PackingCenter.Id,
            ProductionRunStatus = await CodedAsync<ProductionRunStatus>("open"),
        });
    }

    /// <summary>
    /// The null-forgiving operator hides a miss: an unknown id yields null despite the non-null
    /// return type.
    /// </summary>
    public async Task<ProductionRun> LoadAsync(Guid runId) => (await Runs.FindByIdAsync(runId, ProductionRunUtil.Includes))!;

    /// <summary>
    /// Builds an unsaved supply. The producer defaults to Producer1, the system to Cage and the
    /// zone to ZoneA, and the pavillion, which is the warehouse, is set only for accumulator
    /// infeed.
    /// </summary>
    public async Task<ProductionRunSupply> NewSupplyAsync(string status = "received", EggProducerSite? producer = null, EggProductionSystem? system = null, InfeedTypeCode infeed = InfeedTypeCode.Stock, Guid? zoneId = null, bool isNext = false, int sortOrder = 0)
    {
        producer ??= Producer1;
        system ??= Cage;
        return new ProductionRunSupply
        {
            ProductionRunSupplyStatus = await CodedAsync<ProductionRunSupplyStatus>(status),
            InfeedTypeCode = infeed,
            EggProducerSite = producer, EggProducerSiteId = producer.Id,
            EggProductionSystem = system, EggProductionSystemId = system.Id,
            PavillionId = infeed == InfeedTypeCode.Accumulator ? Warehouse.Id : null,
            LayDate = LayDate,
            ZoneIds = [zoneId ?? ZoneA],
            IsNext = isNext,
            SortOrder = sortOrder,
        };
    }

    /// <summary>
    /// The state parameter comes before the params lanes, so passing lanes needs an explicit state.
    /// With no lanes, the product gets lanes 1 and 2, the lanes of zone A.
    /// </summary>
    public async Task<ProductionRunProduct> NewProductAsync(string state = "active", params int[] lanes)
    {
        return new ProductionRunProduct
        {
            ProductId = Finished.Id,
            BOMId = Bom.Id,
            ProductPackagingId = Packaging.Id,
            ProductionState = await CodedAsync<ProductionState>(state),
            Lanes = lanes.Length == 0 ? [1, 2] : [.. lanes],
        };
    }

    /// <summary>
    /// Builds a reference to a product's seeded warehouse stock. It sets a lot only for raw eggs
    /// and takes the handling unit from HandlingUnits, so it throws KeyNotFoundException for a
    /// product never received into the warehouse.
    /// </summary>
    public StockLevelReference WarehouseStock(Product product) => new()
    {
        ProductId = product.Id!.Value,
        LotId = product == RawEgg ? RawEggLot.Id : null,
        HandlingUnitId = HandlingUnits[product.Id!.Value],
        LocationId = Warehouse.Id!.Value,
    };

    public async Task<decimal> StockAsync(Product product, Location location)
    {
        // IncludeVirtual is set so that virtual locations such as the track are counted. The
        // result sums every lot and handling unit at the location.
        List<StockLevel> levels = await Get<IInventoryService>().GetStockLevelsAsync(new() { ProductIds = [product.Id!.Value], LocationIds = [location.Id!.Value], IncludeVirtual = true });
        return levels.Sum(x => x.Quantity);
    }

    /// <summary>
    /// A run with an active stock-fed supply, its batch and an active product (lanes 1-2); the
    /// queued supplies are added after the activation.
    /// </summary>
    public async Task<(Guid RunId, Guid BatchId, Guid ProductId)> ActiveRunAsync(bool replenish = true, params ProductionRunSupply[] queued)
    {
        // The supply is added and activated before the product, because AddProductAsync is refused
        // on a run without a supply for its lanes.
        Guid runId = await CreateRunAsync();
        await Runs.AddSupplyAsync(runId, await NewSupplyAsync());
        // Single works here only because the queued supplies have not been added yet.
        Guid supplyId = (await LoadAsync(runId)).ProductionRunSupplies!.Single().Id!.Value;
        await Runs.ActivateSupplyAsync(runId, supplyId);
        foreach (ProductionRunSupply supply in queued)
        {
            await Runs.AddSupplyAsync(runId, supply);
        }

        await Runs.AddProductAsync(runId, await NewProductAsync());
        if (replenish)
        {
            foreach (Product product in new[] { RawEgg, Carton, BoxMaterial, Ink })
            {
                // Moves the full seeded warehouse quantity of each product: 10 raw eggs, 100
                // cartons, 20 box material and 5 ink.
                await Runs.AddReplenishmentAsync(runId, WarehouseStock(product), product == RawEgg ? 10 : product == Carton ? 100 : product == BoxMaterial ? 20 : 5);
            }
        }

        ProductionRun run = await LoadAsync(runId);
        // Expects exactly one batch and one product on the run, and Single throws otherwise.
        return (runId, run.ProductionBatches!.Single().Id!.Value, run.ProductionRunProducts!.Single().Id!.Value);
    }

    public async ValueTask DisposeAsync()
    {
        // The scope and provider are disposed first and the connection last, and closing the
        // connection discards the in-memory database.
        _scope.Dispose();
        await _provider.DisposeAsync();
        await _connection.DisposeAsync();
    }
}
