/*
 * EF Core context for the plant. It exposes one set per entity, makes parent-owned children
 * cascade on delete, puts unique indexes on lots and sequence counters, and seeds reference rows
 * with fixed Guids. Static ids on the entities follow the same pattern that SeedId builds; for
 * example, SeedId(3, 1) gives the same Guid as EggDefect.DirtyId. Status and state rows are meant
 * to be found by their code. Automatic change detection is off, so a caller has to set entity
 * states itself before saving.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Common.Entities;

namespace Data.Context.DbContexts;

/// <summary>
/// The plant's database. Changes are not detected automatically: repositories set the state of
/// the one entity they write, save, and clear the tracker.
/// </summary>
public class AppDbContext : DbContext
{
    /// <summary>
    /// With AutoDetectChangesEnabled false, SaveChanges does not scan tracked entities for edited
    /// properties. A property changed on an Unchanged entity is not written unless its state is set
    /// or DetectChanges is called; Add and explicit state changes still take effect.
    /// </summary>
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
        ChangeTracker.AutoDetectChangesEnabled = false;
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access instead of keeping a field, and
    /// Set&lt;T&gt; returns the context's set for that type.
    /// </summary>
    public DbSet<BOM> BOMs => Set<BOM>();
    public DbSet<BOMLine> BOMLines => Set<BOMLine>();
    public DbSet<Document> Documents => Set<Document>();
    public DbSet<DocumentLine> DocumentLines => Set<DocumentLine>();
    public DbSet<DocumentLineAllocation> DocumentLineAllocations => Set<DocumentLineAllocation>();
    public DbSet<DocumentStatus> DocumentStatuses => Set<DocumentStatus>();
    public DbSet<DocumentType> DocumentTypes => Set<DocumentType>();
    public DbSet<EggDefect> EggDefects => Set<EggDefect>();
    public DbSet<EggGrade> EggGrades => Set<EggGrade>();
    public DbSet<EggGrader> EggGraders => Set<EggGrader>();
    public DbSet<EggGraderEquipment> EggGraderEquipments => Set<EggGraderEquipment>();
    public DbSet<EggGraderEquipmentConsumable> EggGraderEquipmentConsumables => Set<EggGraderEquipmentConsumable>();
    public DbSet<EggGraderZone> EggGraderZones => Set<EggGraderZone>();
    public DbSet<EggProducerSite> EggProducerSites => Set<EggProducerSite>();
    public DbSet<EggProductionSystem> EggProductionSystems => Set<EggProductionSystem>();
    public DbSet<EggSize> EggSizes => Set<EggSize>();
    public DbSet<HandlingUnit> HandlingUnits => Set<HandlingUnit>();
    public DbSet<Location> Locations => Set<Location>();
    public DbSet<Lot> Lots => Set<Lot>();
    public DbSet<LotType> LotTypes => Set<LotType>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductEggSizeMapping> ProductEggSizeMappings => Set<ProductEggSizeMapping>();
    public DbSet<ProductPackaging> ProductPackagings => Set<ProductPackaging>();
    public DbSet<ProductPackagingLine> ProductPackagingLines => Set<ProductPackagingLine>();
    public DbSet<ProductType> ProductTypes => Set<ProductType>();
    public DbSet<ProductionBatch> ProductionBatches => Set<ProductionBatch>();
    public DbSet<ProductionRun> ProductionRuns => Set<ProductionRun>();
    public DbSet<ProductionRunBox> ProductionRunBoxes => Set<ProductionRunBox>();
    public DbSet<ProductionRunProduct> ProductionRunProducts => Set<ProductionRunProduct>();
    public DbSet<ProductionRunProductBatch> ProductionRunProductBatches => Set<ProductionRunProductBatch>();
    public DbSet<ProductionRunStatus> ProductionRunStatuses => Set<ProductionRunStatus>();
    public DbSet<ProductionRunSupply> ProductionRunSupplies => Set<ProductionRunSupply>();
    public DbSet<ProductionRunSupplyBatch> ProductionRunSupplyBatches => Set<ProductionRunSupplyBatch>();
    public DbSet<ProductionRunSupplyStatus> ProductionRunSupplyStatuses => Set<ProductionRunSupplyStatus>();
    public DbSet<ProductionState> ProductionStates => Set<ProductionState>();
    public DbSet<SequenceCounter> SequenceCounters => Set<SequenceCounter>();
    public DbSet<Series> Series => Set<Series>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<Terminal> Terminals => Set<Terminal>();
    public DbSet<TradeLot> TradeLots => Set<TradeLot>();
    public DbSet<UOM> UOMs => Set<UOM>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Children that belong to their parent go with it.
        modelBuilder.Entity<ProductionRun>().HasMany(x => x.ProductionBatches).WithOne(x => x.ProductionRun).HasForeignKey(x => x.ProductionRunId).OnDelete(DeleteBehavior.Cascade);
        // WithOne() has no argument because ProductionRunProduct has no navigation back to the
        // run, only the foreign key; the same holds for the other child mappings below.
        modelBuilder.Entity<ProductionRun>().HasMany(x => x.ProductionRunProducts).WithOne().HasForeignKey(x => x.ProductionRunId).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<ProductionRun>().HasMany(x => x.ProductionRunSupplies).WithOne().HasForeignKey(x => x.ProductionRunId).OnDelete(DeleteBehavior.Cascade);
        // Deleting a run cascades through its products to their batch links and on to their boxes,
        // and through its supplies to their supply batches.
        modelBuilder.Entity<ProductionRunProduct>().HasMany(x => x.ProductionRunProductBatches).WithOne().HasForeignKey(x => x.ProductionRunProductId).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<ProductionRunProductBatch>().HasMany(x => x.ProductionRunBoxes).WithOne().HasForeignKey(x => x.ProductionRunProductBatchId).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<ProductionRunSupply>().HasMany(x => x.ProductionRunSupplyBatches).WithOne().HasForeignKey(x => x.ProductionRunSupplyId).OnDelete(DeleteBehavior.Cascade);
        // Deleting a document removes its lines and, through them, their allocations.
        modelBuilder.Entity<Document>().HasMany(x => x.DocumentLines).WithOne().HasForeignKey(x => x.DocumentId).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<DocumentLine>().HasMany(x => x.DocumentLineAllocations).WithOne().HasForeignKey(x => x.DocumentLineId).OnDelete(DeleteBehavior.Cascade);
        // The consumed lot and the output lot each reach Lot through their own key. Both keys are
        // nullable, so these relationships are optional and keep the default delete behaviour.
        modelBuilder.Entity<DocumentLineAllocation>().HasOne(x => x.Lot).WithMany().HasForeignKey(x => x.LotId);
        modelBuilder.Entity<DocumentLineAllocation>().HasOne(x => x.OutputLot).WithMany().HasForeignKey(x => x.OutputLotId);

        // At most one lot per lot type, product, packing centre, production date and sequence number.
        modelBuilder.Entity<Lot>()
            .HasIndex(x => new { x.LotTypeId, x.ProductId, x.PackingCenterLocationId, x.ProductionDate, x.SequenceNumber })
            .IsUnique();
        // Allows only one counter row per date.
        modelBuilder.Entity<SequenceCounter>().HasIndex(x => x.Date).IsUnique();

        // HasData rows are part of the model, so EnsureCreated and migrations insert them together
        // with the schema.
        Seed(modelBuilder);
    }

    // Reference rows the code finds by fixed id or by code.
    private static void Seed(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<UOM>().HasData(UOM.BaseUnit);
        // The ids come from the static fields on each entity, so code can refer to these rows
        // without a lookup.
        modelBuilder.Entity<Location>().HasData(
            new Location { Id = Location.ProductionId, Code = "PROD", Name = "Produção" },
            new Location { Id = Location.BreakageLossId, Code = "QUEBRA", Name = "Quebras" });
        modelBuilder.Entity<LotType>().HasData(
            new LotType { Id = LotType.FinishedProductId, Code = "finishedproduct", Name = "Produto acabado" },
            new LotType { Id = LotType.IndustryEggId, Code = "industryegg", Name = "Ovo para indústria" },
            new LotType { Id = LotType.RawEggId, Code = "rawegg", Name = "Ovo de incubadora" });
        modelBuilder.Entity<ProductType>().HasData(
            new ProductType { Id = ProductType.RawEggId, Code = "rawegg", Name = "Ovo cru" },
            new ProductType { Id = ProductType.PackingMaterialId, Code = "packingmaterial", Name = "Material de embalagem" });
        modelBuilder.Entity<EggGrade>().HasData(new EggGrade { Id = EggGrade.AId, Code = "A", Name = "Classe A" });
        modelBuilder.Entity<EggDefect>().HasData(
            new EggDefect { Id = EggDefect.DirtyId, Code = "dirty", Name = "Sujo" },
            new EggDefect { Id = EggDefect.CrackedId, Code = "cracked", Name = "Fissurado" });
        // Coded numbers codes in order within a group: "draft" gets SeedId(7, 1) and "finished"
        // gets SeedId(7, 6). Inserting or reordering a code changes the ids of the rows after it;
        // groups 7 to 11 are used one per table.
        modelBuilder.Entity<ProductionState>().HasData(Coded<ProductionState>(7, "draft", "active", "inProgress", "stopped", "paused", "finished"));
        modelBuilder.Entity<ProductionRunStatus>().HasData(Coded<ProductionRunStatus>(8, "open", "finished"));
        modelBuilder.Entity<ProductionRunSupplyStatus>().HasData(Coded<ProductionRunSupplyStatus>(9, "received", "active"));
        // Built directly with SeedId because each name differs from its code.
        modelBuilder.Entity<DocumentType>().HasData(
            new DocumentType { Id = SeedId(10, 1), Code = "LP", Name = "Lote de produção" },
            new DocumentType { Id = SeedId(10, 2), Code = "MS", Name = "Movimento de stock" });
        modelBuilder.Entity<DocumentStatus>().HasData(Coded<DocumentStatus>(11, "in_progress", "confirmed", "completed"));
    }

    /// <summary>
    /// Writes the group as the fourth Guid segment padded to 4 digits and the number as the last
    /// segment padded to 12, so SeedId(9, 2) is 00000000-0000-0000-0009-000000000002. A negative
    /// value, a group above 9999 or a number longer than 12 digits gives a string that the Guid
    /// constructor rejects.
    /// </summary>
    private static Guid SeedId(int group, int number) => new($"00000000-0000-0000-{group:D4}-{number:D12}");

    /// <summary>
    /// Builds one row per code with Code and Name both set to the code. Reflection is needed
    /// because the constraint only guarantees BaseEntity and a parameterless constructor; if a type
    /// lacks a public Code or Name property, GetProperty returns null and SetValue throws during
    /// model building.
    /// </summary>
    private static T[] Coded<T>(int group, params string[] codes) where T : BaseEntity, new()
    {
        return codes.Select((code, i) =>
        {
            var row = new T { Id = SeedId(group, i + 1) };
            typeof(T).GetProperty("Code")!.SetValue(row, code);
            typeof(T).GetProperty("Name")!.SetValue(row, code);
            return row;
        }).ToArray();
    }
}
