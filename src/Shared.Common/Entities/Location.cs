/*
 * A stock location, optionally tied to a grader and a track number; ProductionId and
 * BreakageLossId are the fixed ids of the seeded PROD and QUEBRA rows.
 */
namespace Shared.Common.Entities;

public class Location : BaseEntity
{
    public static readonly Guid ProductionId = new("00000000-0000-0000-0006-000000000001");
    public static readonly Guid BreakageLossId = new("00000000-0000-0000-0006-000000000002");

    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
    public bool IsVirtual { get; set; }
    public Guid? EggGraderId { get; set; }
    public int? EggGraderTrackNum { get; set; }
}
