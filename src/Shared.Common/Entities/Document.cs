/*
 * A stored document that ties a date, series, type, status, grader and origin and destination
 * locations to one production batch. It records planned and produced quantities and owns its
 * lines, which the database deletes with it. The example reads one back per batch to print its
 * status and lines.
 */
namespace Shared.Common.Entities;

public class Document : BaseEntity
{
    public DateTime Date { get; set; }
    public Guid? SeriesId { get; set; }
    public Series? Series { get; set; }
    public Guid? DocumentTypeId { get; set; }
    public DocumentType? DocumentType { get; set; }
    public Guid? DocumentStatusId { get; set; }
    public DocumentStatus? DocumentStatus { get; set; }
    public Guid? EggGraderId { get; set; }
    public EggGrader? EggGrader { get; set; }
    public Guid? OriginLocationId { get; set; }
    public Location? OriginLocation { get; set; }
    public Guid? DestinationLocationId { get; set; }
    public Location? DestinationLocation { get; set; }
    public Guid? ProductionBatchId { get; set; }
    public decimal QuantityPlanned { get; set; }
    public decimal QuantityProduced { get; set; }
    public List<DocumentLine>? DocumentLines { get; set; } = new();
}
