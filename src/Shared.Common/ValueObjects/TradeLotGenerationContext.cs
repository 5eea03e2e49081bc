/*
 * Holds a production date and an optional egg producer site as one value.
 */
using Shared.Common.Entities;

namespace Shared.Common.ValueObjects;

public class TradeLotGenerationContext
{
    public DateTime ProductionDate { get; set; }
    public EggProducerSite? EggProducerSite { get; set; }
}
