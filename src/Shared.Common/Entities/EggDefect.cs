/*
 * Egg defect reference row; DirtyId and CrackedId are the ids AppDbContext seeds, so products can
 * reference them directly.
 */
namespace Shared.Common.Entities;

public class EggDefect : BaseEntity
{
    public static readonly Guid DirtyId = new("00000000-0000-0000-0003-000000000001");
    public static readonly Guid CrackedId = new("00000000-0000-0000-0003-000000000002");

    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
}
