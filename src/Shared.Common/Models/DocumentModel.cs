/*
 * Wraps a Document for editing. Lines are wrapped in an EntityModelCollection over the entity's
 * list, so adding or removing a line reaches the entity, and QuantityProduced and the status write
 * through.
 */
using Shared.Common.Entities;

namespace Shared.Common.Models;

public class DocumentModel : IEntityModel<Document>
{
    private readonly Document _entity;

    public DocumentModel(Document entity)
    {
        _entity = entity;
        // Creates the entity's line list when it is null, so the collection has a list to mirror
        // into.
        DocumentLines = new(entity.DocumentLines ??= new(), x => new DocumentLineModel(x));
    }

    public Guid? Id => _entity.Id;
    public DateTime Date => _entity.Date;
    public Series? Series => _entity.Series;
    public Location? OriginLocation => _entity.OriginLocation;
    public Location? DestinationLocation => _entity.DestinationLocation;
    public decimal QuantityPlanned => _entity.QuantityPlanned;
    public decimal QuantityProduced { get => _entity.QuantityProduced; set => _entity.QuantityProduced = value; }

    public DocumentStatus? DocumentStatus
    {
        get => _entity.DocumentStatus;
        // Keeps DocumentStatusId in step with the navigation; null clears both.
        set
        {
            _entity.DocumentStatus = value;
            _entity.DocumentStatusId = value?.Id;
        }
    }

    public EntityModelCollection<DocumentLineModel, DocumentLine> DocumentLines { get; }

    public Document GetEntity() => _entity;
}
