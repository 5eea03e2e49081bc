namespace Shared.Common.Entities;

/// <summary>
/// A zone of the egg grader: the lanes it feeds and the partition it belongs to. Each partition
/// can run its own production batch.
/// </summary>
public class EggGraderZone : BaseEntity
{
    public Guid? EggGraderId { get; set; }
    public int Partition { get; set; }
    public List<int> Lanes { get; set; } = new();
}
