/*
 * One run of an egg grader on a date, with origin, destination and packing-centre locations and a
 * status. It owns its batches, products and supplies, which are all removed by cascade with the
 * run. The collections start empty and are filled only when the run is loaded with includes.
 */
namespace Shared.Common.Entities;

public class ProductionRun : BaseEntity
{
    public DateTime Date { get; set; }
    public Guid? EggGraderId { get; set; }
    public EggGrader? EggGrader { get; set; }
    public Guid? OriginLocationId { get; set; }
    public Location? OriginLocation { get; set; }
    public Guid? DestinationLocationId { get; set; }
    public Location? DestinationLocation { get; set; }
    public Guid? PackingCenterLocationId { get; set; }
    public Location? PackingCenterLocation { get; set; }
    public Guid? ProductionRunStatusId { get; set; }
    public ProductionRunStatus? ProductionRunStatus { get; set; }
    public List<ProductionBatch>? ProductionBatches { get; set; } = new();
    public List<ProductionRunProduct>? ProductionRunProducts { get; set; } = new();
    public List<ProductionRunSupply>? ProductionRunSupplies { get; set; } = new();
}
