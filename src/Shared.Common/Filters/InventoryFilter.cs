namespace Shared.Common.Filters;

/// <summary>
/// Selects stock movements; virtual locations (grader tracks) are left out unless IncludeVirtual.
/// </summary>
public class InventoryFilter
{
    public List<Guid>? ProductIds { get; set; }
    public List<Guid>? LocationIds { get; set; }
    public Guid? HandlingUnitId { get; set; }
    public Guid? LotId { get; set; }
    public bool IncludeVirtual { get; set; }
}
