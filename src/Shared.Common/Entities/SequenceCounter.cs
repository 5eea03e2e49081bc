namespace Shared.Common.Entities;

/// <summary>
/// Last lot number handed out for one production date.
/// </summary>
public class SequenceCounter : BaseEntity
{
    public DateTime Date { get; set; }
    public long Value { get; set; }
}
