/*
 * Terminal record: its Code, an optional egg grader and series, a main production flag and a trade
 * lot code algorithm key.
 */
namespace Shared.Common.Entities;

public class Terminal : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public Guid? EggGraderId { get; set; }
    public bool IsMainProduction { get; set; }
    public Guid? SeriesId { get; set; }
    public Series? Series { get; set; }
    public string? TradeLotCodeAlgorithmKey { get; set; }
}
