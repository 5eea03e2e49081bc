/*
 * Wraps a DocumentLine for editing, and every property set writes through to the entity.
 * Allocations are wrapped in an EntityModelCollection over the entity's own list, so adding or
 * removing an allocation model updates the entity. RecalculateQuantity then sets the line quantity
 * to the sum of the allocations.
 */
using Shared.Common.Entities;
using Shared.Common.Enums;

namespace Shared.Common.Models;

public class DocumentLineModel : IEntityModel<DocumentLine>
{
    private readonly DocumentLine _entity;

    public DocumentLineModel(DocumentLine entity)
    {
        _entity = entity;
        // The null-coalescing assignment gives a line with no allocation list a new list on the
        // entity, so mirrored adds have somewhere to go.
        DocumentLineAllocations = new(entity.DocumentLineAllocations ??= new(), x => new DocumentLineAllocationModel(x));
    }

    public Guid? Id => _entity.Id;
    public DocumentLineType DocumentLineType => _entity.DocumentLineType;
    public Product? Product => _entity.Product;
    public Guid? ProductId => _entity.Product?.Id ?? _entity.ProductId;
    public ProductPackaging? ProductPackaging => _entity.ProductPackaging;
    public Guid? UOMId => _entity.UOM?.Id ?? _entity.UOMId;
    public decimal Quantity { get => _entity.Quantity; set => _entity.Quantity = value; }

    public EntityModelCollection<DocumentLineAllocationModel, DocumentLineAllocation> DocumentLineAllocations { get; }

    public List<UomOption> UomOptions => UomOption.For(Product, ProductPackaging);

    /// <summary>Setting it gives the line that unit and its ratio to the main unit.</summary>
    public UomOption? SelectedUomOption
    {
        // Null when the line's unit is not among the options built from its product and packaging.
        get => UomOptions.FirstOrDefault(x => x.Uom.Id == UOMId);
        set
        {
            _entity.UOM = value?.Uom;
            _entity.UOMId = value?.Uom.Id;
            _entity.UOMToMainNumerator = (long)(value?.ToMainNumerator ?? 1);
            _entity.UOMToMainDenominator = (long)(value?.ToMainDenominator ?? 1);
        }
    }

    /// <summary>The line quantity is the sum of its allocations.</summary>
    public void RecalculateQuantity()
    {
        // For example, allocations of 30 and 60 set Quantity to 90; with no allocations it becomes
        // 0.
        Quantity = DocumentLineAllocations.Sum(x => x.Quantity);
    }

    public DocumentLine GetEntity() => _entity;
}
