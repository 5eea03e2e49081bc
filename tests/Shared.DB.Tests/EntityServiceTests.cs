/*
 * Tests the generic entity service round trip on product types, and the seeded production states,
 * through services resolved from the Plant fixture.
 */
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.Events.Events;
using Shared.Events.Interfaces;

namespace Shared.DB.Tests;

public class EntityServiceTests
{
    [Fact]
    public async Task ProductTypeService_CreatesReadsUpdatesAndDeletes()
    {
        await using Plant plant = await Plant.CreateAsync();
        IProductTypeService service = plant.Get<IProductTypeService>();

        // SaveAsync returns the new id on insert and the same id on update, as the next assertions
        // check.
        Guid id = await service.SaveAsync(new ProductType { Code = "tray", Name = "Tabuleiro" });
        ProductType stored = (await service.FindByIdAsync(id))!;
        Assert.Equal("Tabuleiro", stored.Name);

        stored.Name = "Tabuleiro 30";
        Assert.Equal(id, await service.SaveAsync(stored));
        Assert.Equal("Tabuleiro 30", (await service.FindByIdAsync(id))!.Name);

        await service.DeleteAsync(id);
        Assert.Null(await service.FindByIdAsync(id));
        // Only the create and the update events appear, in that order, so deletion raises no
        // ProductType event.
        Assert.Equal(
            [typeof(EntityCreatedEvent<ProductType, Guid>), typeof(EntityUpdatedEvent<ProductType, Guid>)],
            plant.Get<IEntityEventStore>().Events.Where(x => x.EntityType == typeof(ProductType)).Select(x => x.GetType()));
    }

    [Fact]
    public async Task ProductionStateService_ListsTheSeededStates()
    {
        await using Plant plant = await Plant.CreateAsync();

        List<ProductionState> states = await plant.Get<IProductionStateService>().GetAllAsync();

        // The codes are sorted ordinally before comparing, so the order in which the service
        // returns the states does not matter.
        Assert.Equal(["active", "draft", "finished", "inProgress", "paused", "stopped"], states.Select(x => x.Code).Order(StringComparer.Ordinal));
    }
}
