/*
 * Egg producer site; lots and batches store its code, not its id.
 */
namespace Shared.Common.Entities;

public class EggProducerSite : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
}
