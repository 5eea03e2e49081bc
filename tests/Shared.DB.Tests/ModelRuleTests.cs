/*
 * Unit tests of the production run model's rules, built in memory from entity objects without any
 * service. They cover how zones map to partitions, which batch and supplies belong to a partition,
 * the order of supplies for a product's lanes, when a supply requires a new batch, and when a
 * product can start. Most tests share the TwoPartitionRun layout of three zones, two open batches,
 * one ended batch and three supplies.
 */
using Shared.Common.Entities;
using Shared.Common.Models;

namespace Shared.DB.Tests;

public class ModelRuleTests
{
    /// <summary>
    /// The zone ids are random but fixed for the class, so the assertions can refer to zones by
    /// field.
    /// </summary>
    private static readonly Guid ZoneA = Guid.NewGuid();
    private static readonly Guid ZoneB = Guid.NewGuid();
    private static readonly Guid ZoneC = Guid.NewGuid();
    private static readonly EggProductionSystem Cage = new() { Id = Guid.NewGuid(), Code = "3" };
    private static readonly ProductionRunSupplyStatus Active = new() { Id = Guid.NewGuid(), Code = "active" };

    // Zones A and B form partition 0, zone C partition 1; a batch runs on each partition.
    private static ProductionRunModel TwoPartitionRun()
    {
        // first matches the Cage system and PT001 producer that Supply uses, so the ZoneB supply
        // needs no new batch for it.
        ProductionBatch first = new() { Id = Guid.NewGuid(), BatchCode = "LP-1", EggProductionSystem = Cage, EggProducerCode = "PT001" };
        ProductionBatch second = new() { Id = Guid.NewGuid(), BatchCode = "LP-2", EggProductionSystem = Cage, EggProducerCode = "PT001" };
        // The ended batch has an EndDateTime and so is left out of the active batches, although
        // the ZoneB supply still links to it.
        ProductionBatch ended = new() { Id = Guid.NewGuid(), BatchCode = "LP-0", EndDateTime = DateTime.Today };
        // The ZoneA supply has no status, producer, system or batches, unlike the two supplies
        // built by Supply.
        return new ProductionRunModel(new ProductionRun
        {
            EggGrader = new EggGrader
            {
                Zones =
                [
                    new() { Id = ZoneA, Partition = 0, Lanes = [1, 2] },
                    new() { Id = ZoneB, Partition = 0, Lanes = [3, 4] },
                    new() { Id = ZoneC, Partition = 1, Lanes = [5, 6] },
                ]
            },
            ProductionBatches = [ended, first, second],
            ProductionRunSupplies =
            [
                Supply(ZoneB, first, ended),
                Supply(ZoneC, second),
                new() { Id = Guid.NewGuid(), ZoneIds = [ZoneA] },
            ]
        });
    }

    /// <summary>
    /// Builds an active Cage supply from producer PT001 on one zone, with one supply batch for each
    /// given batch.
    /// </summary>
    private static ProductionRunSupply Supply(Guid zoneId, params ProductionBatch[] batches) => new()
    {
        Id = Guid.NewGuid(),
        ProductionRunSupplyStatus = Active,
        EggProductionSystem = Cage,
        EggProducerSite = new EggProducerSite { Code = "PT001" },
        ZoneIds = [zoneId],
        ProductionRunSupplyBatches = [.. batches.Select(x => new ProductionRunSupplyBatch { ProductionBatchId = x.Id })]
    };

    [Fact]
    public void Partitions_ScopeTheSuppliesAndTheCurrentBatch()
    {
        ProductionRunModel run = TwoPartitionRun();

        // Two partitions give MaxConcurrentBatches 2. Zones A and B both map to partition 0, so
        // asking for both yields just [0].
        Assert.Equal(2, run.MaxConcurrentBatches);
        Assert.Equal([0], run.GetPartitionsForZones([ZoneA, ZoneB]));
        Assert.Equal([0, 1], run.GetPartitionsForZones([ZoneB, ZoneC]).Order());
        // The ended LP-0 is excluded, and the remaining batches keep their list order.
        Assert.Equal(["LP-1", "LP-2"], run.ActiveProductionBatches.Select(x => x.BatchCode));
        Assert.Equal("LP-1", run.GetCurrentBatchForScope([0])!.BatchCode);
        Assert.Equal("LP-2", run.GetCurrentBatchForScope([1])!.BatchCode);
        // Partition 0 holds the ZoneB supply and the status-less ZoneA supply, hence 2.
        Assert.Equal(2, run.SuppliesInScope([0]).Count);
        Assert.Equal(ZoneC, run.SuppliesInScope([1]).Single().ZoneIds.Single());
        // The ZoneB supply links to LP-0 and LP-1 and reports the unfinished LP-1 as its active
        // batch.
        Assert.Equal("LP-1", run.ProductionRunSupplies[0].ActiveProductionBatch!.BatchCode);
    }

    [Fact]
    public void SuppliesForProduct_AreThoseFeedingItsLanesActiveFirst()
    {
        ProductionRunModel run = TwoPartitionRun();
        ProductionRunProductModel product = new(new ProductionRunProduct { Lanes = [2, 3] }, run);

        List<ProductionRunSupplyModel> supplies = run.GetSuppliesForProduct(product);

        // Lanes 2 and 3 lie in zones A and B, so the ZoneC supply is left out. The active ZoneB
        // supply comes before the status-less ZoneA one.
        Assert.Equal([ZoneB, ZoneA], supplies.Select(x => x.ZoneIds.Single()));
    }

    [Fact]
    public void MustStartNewBatchFor_ASupplyOfAnotherProducerOrProductionSystem()
    {
        ProductionRunModel run = TwoPartitionRun();
        ProductionBatchModel batch = run.ProductionBatches[1];
        ProductionRunSupply other = Supply(ZoneA);

        // The ZoneB supply matches LP-1's producer and system, so no new batch is needed. Changing
        // either the producer code or the production system makes one necessary.
        Assert.False(batch.MustStartNewBatchFor(run.ProductionRunSupplies[0]));
        other.EggProducerSite = new EggProducerSite { Code = "PT002" };
        Assert.True(batch.MustStartNewBatchFor(new ProductionRunSupplyModel(other, run)));
        other.EggProducerSite = new EggProducerSite { Code = "PT001" };
        other.EggProductionSystem = new EggProductionSystem { Id = Guid.NewGuid(), Code = "1" };
        Assert.True(batch.MustStartNewBatchFor(new ProductionRunSupplyModel(other, run)));
    }

    [Theory]
    [InlineData("active", new[] { 1 }, true)]
    [InlineData("stopped", new[] { 1 }, true)]
    [InlineData("finished", new[] { 1 }, false)]
    [InlineData("active", new int[0], false)]
    public void CanStart_AProductNotFinishedWithLanes(string state, int[] lanes, bool canStart)
    {
        // In these cases, active or stopped with a lane can start, while finished, or no lanes at
        // all, cannot.
        ProductionRunProductModel product = new(new ProductionRunProduct { ProductionState = new ProductionState { Code = state }, Lanes = [.. lanes] }, TwoPartitionRun());

        Assert.Equal(canStart, product.CanStart);
    }
}
