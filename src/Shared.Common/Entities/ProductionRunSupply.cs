using Shared.Common.Enums;

namespace Shared.Common.Entities;

/// <summary>
/// Eggs fed to the grader zones in ZoneIds, from a producer site, by stock or from an
/// accumulator (a pavilion feeding the grader directly).
/// </summary>
public class ProductionRunSupply : BaseEntity
{
    public Guid? ProductionRunId { get; set; }
    public Guid? ProductionRunSupplyStatusId { get; set; }
    public ProductionRunSupplyStatus? ProductionRunSupplyStatus { get; set; }
    public InfeedTypeCode InfeedTypeCode { get; set; }
    public Guid? EggProducerSiteId { get; set; }
    public EggProducerSite? EggProducerSite { get; set; }
    public Guid? EggProductionSystemId { get; set; }
    public EggProductionSystem? EggProductionSystem { get; set; }
    public Guid? PavillionId { get; set; }
    public Location? Pavillion { get; set; }
    public Guid? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public Guid? LotId { get; set; }
    public Lot? Lot { get; set; }
    public DateTime? LayDate { get; set; }
    public bool IsNext { get; set; }
    public int SortOrder { get; set; }
    public List<Guid> ZoneIds { get; set; } = new();
    public List<ProductionRunSupplyBatch>? ProductionRunSupplyBatches { get; set; } = new();
}
