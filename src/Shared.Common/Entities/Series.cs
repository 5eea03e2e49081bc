/*
 * Lookup entity for a series, with a required Code and an optional Name.
 */
namespace Shared.Common.Entities;

public class Series : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
}
