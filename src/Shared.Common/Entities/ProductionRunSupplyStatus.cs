/*
 * Lookup entity for a run supply's status, with a required Code and an optional Name.
 */
namespace Shared.Common.Entities;

public class ProductionRunSupplyStatus : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
}
