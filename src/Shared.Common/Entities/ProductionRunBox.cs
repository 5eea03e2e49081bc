/*
 * A box made for a run product batch, with its code, label and confirmation times, and a manual
 * flag.
 */
namespace Shared.Common.Entities;

public class ProductionRunBox : BaseEntity
{
    public Guid? ProductionRunProductBatchId { get; set; }
    public string BoxCode { get; set; } = string.Empty;
    public bool IsManual { get; set; }
    public DateTime? LabeledAt { get; set; }
    public DateTime? ConfirmedAt { get; set; }
}
