/*
 * Kind of lot; the three static ids are the ones AppDbContext seeds for finished product, industry
 * egg and raw egg lots.
 */
namespace Shared.Common.Entities;

public class LotType : BaseEntity
{
    public static readonly Guid FinishedProductId = new("00000000-0000-0000-0004-000000000001");
    public static readonly Guid IndustryEggId = new("00000000-0000-0000-0004-000000000002");
    public static readonly Guid RawEggId = new("00000000-0000-0000-0004-000000000003");

    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
}
