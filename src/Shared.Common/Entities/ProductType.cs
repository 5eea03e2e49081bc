/*
 * Product type reference row; RawEggId and PackingMaterialId are the fixed ids of the two seeded
 * types.
 */
namespace Shared.Common.Entities;

public class ProductType : BaseEntity
{
    public static readonly Guid RawEggId = new("00000000-0000-0000-0001-000000000001");
    public static readonly Guid PackingMaterialId = new("00000000-0000-0000-0001-000000000002");

    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
}
