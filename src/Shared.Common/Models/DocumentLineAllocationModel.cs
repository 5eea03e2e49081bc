using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>
/// An allocation of a document line. Its ids follow a reference that is set, so an allocation
/// built in memory matches like a stored one.
/// </summary>
public class DocumentLineAllocationModel(DocumentLineAllocation entity) : IEntityModel<DocumentLineAllocation>
{
    private readonly DocumentLineAllocation _entity = entity;

    public Guid? Id => _entity.Id;
    public Lot? Lot => _entity.Lot;
    public Guid? LotId => _entity.Lot?.Id ?? _entity.LotId;
    public Guid? ProductId => _entity.Product?.Id ?? _entity.ProductId;
    public Guid? OriginHandlingUnitId => _entity.OriginHandlingUnit?.Id ?? _entity.OriginHandlingUnitId;
    public Guid? OriginLocationId => _entity.OriginLocation?.Id ?? _entity.OriginLocationId;
    public ProductionBatch? ProductionBatch => _entity.ProductionBatch;
    public Guid? EggSizeId => _entity.EggSize?.Id ?? _entity.EggSizeId;
    public Guid? OutputLotId => _entity.OutputLot?.Id ?? _entity.OutputLotId;
    public decimal Quantity { get => _entity.Quantity; set => _entity.Quantity = value; }

    public List<UomOption> UomOptions => UomOption.For(_entity.Product, _entity.ProductPackaging);

    /// <summary>Setting it gives the allocation that unit and its ratio to the main unit.</summary>
    public UomOption? SelectedUomOption
    {
        get => UomOptions.FirstOrDefault(x => x.Uom.Id == (_entity.UOM?.Id ?? _entity.UOMId));
        set
        {
            _entity.UOM = value?.Uom;
            _entity.UOMId = value?.Uom.Id;
            _entity.UOMToMainNumerator = value?.ToMainNumerator ?? 1;
            _entity.UOMToMainDenominator = value?.ToMainDenominator ?? 1;
        }
    }

    public DocumentLineAllocation GetEntity() => _entity;
}
