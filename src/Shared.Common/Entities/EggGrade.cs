/*
 * Egg grade reference row; AId is the seeded id of grade A.
 */
namespace Shared.Common.Entities;

public class EggGrade : BaseEntity
{
    public static readonly Guid AId = new("00000000-0000-0000-0002-000000000001");

    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
}
