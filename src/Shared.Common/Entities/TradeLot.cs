/*
 * Trade lot: its Code, its production date and its egg producer type.
 */
using Shared.Common.Enums;

namespace Shared.Common.Entities;

public class TradeLot : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public DateTime ProductionDate { get; set; }
    public EggProducerTypeCode EggProducerTypeCode { get; set; }
}
