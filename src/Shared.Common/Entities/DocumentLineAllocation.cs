namespace Shared.Common.Entities;

/// <summary>
/// The part of a document line taken from one origin (location, handling unit, lot) to one
/// destination, for one batch, egg size and output lot.
/// </summary>
public class DocumentLineAllocation : BaseEntity
{
    public Guid? DocumentId { get; set; }
    public Guid? DocumentLineId { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? ProductPackagingId { get; set; }
    public ProductPackaging? ProductPackaging { get; set; }
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
    public decimal UOMToMainNumerator { get; set; } = 1;
    public decimal UOMToMainDenominator { get; set; } = 1;
    public decimal Quantity { get; set; }
    public Guid? LotId { get; set; }
    public Lot? Lot { get; set; }
    public Guid? OutputLotId { get; set; }
    public Lot? OutputLot { get; set; }
    public Guid? OriginHandlingUnitId { get; set; }
    public HandlingUnit? OriginHandlingUnit { get; set; }
    public Guid? OriginLocationId { get; set; }
    public Location? OriginLocation { get; set; }
    public Guid? DestinationLocationId { get; set; }
    public Location? DestinationLocation { get; set; }
    public Guid? ProductionBatchId { get; set; }
    public ProductionBatch? ProductionBatch { get; set; }
    public Guid? EggSizeId { get; set; }
    public EggSize? EggSize { get; set; }
}
