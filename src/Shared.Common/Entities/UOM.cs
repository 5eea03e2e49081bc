namespace Shared.Common.Entities;

/// <summary>
/// Unit of measure; Factor is the number of base units in one of this unit.
/// </summary>
public class UOM : BaseEntity
{
    public static readonly Guid BaseUnitId = new("00000000-0000-0000-0005-000000000001");

    /// <summary>The seeded base unit (one egg, one item).</summary>
    public static UOM BaseUnit => new() { Id = BaseUnitId, Code = "UN", Name = "Unidade", Factor = 1 };

    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
    public decimal Factor { get; set; } = 1;
}
