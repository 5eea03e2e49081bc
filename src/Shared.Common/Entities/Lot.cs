/*
 * A lot of one product and lot type, linked to the series, batch, trade lot and packing centre it
 * came from. It also carries egg origin data (production system, producer code, lay date) along
 * with production and best-before dates. Lot type, product, packing centre, production date and
 * sequence number together sit under a unique database index.
 */
namespace Shared.Common.Entities;

public class Lot : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public Guid? SeriesId { get; set; }
    public Series? Series { get; set; }
    public Guid? LotTypeId { get; set; }
    public LotType? LotType { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? ProductionBatchId { get; set; }
    public ProductionBatch? ProductionBatch { get; set; }
    public Guid? TradeLotId { get; set; }
    public TradeLot? TradeLot { get; set; }
    public Guid? PackingCenterLocationId { get; set; }
    public Location? PackingCenterLocation { get; set; }
    public Guid? EggProductionSystemId { get; set; }
    public EggProductionSystem? EggProductionSystem { get; set; }
    public string? EggProducerCode { get; set; }
    public DateTime? ProductionDate { get; set; }
    public long? SequenceNumber { get; set; }
    public DateTime? LayDate { get; set; }
    public DateTime? BestBeforeDate { get; set; }
}
