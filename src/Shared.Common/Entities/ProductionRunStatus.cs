/*
 * Lookup entity for a production run status, with a required Code and an optional Name.
 */
namespace Shared.Common.Entities;

public class ProductionRunStatus : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
}
