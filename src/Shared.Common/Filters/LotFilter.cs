/*
 * Optional criteria for ILotService.GetAllAsync, narrowing lots by type, product, packing center,
 * production date or sequence number.
 */
namespace Shared.Common.Filters;

public class LotFilter
{
    public List<Guid>? LotTypeIds { get; set; }
    public Guid? ProductId { get; set; }
    public Guid? PackingCenterLocationId { get; set; }
    public DateTime? ProductionDate { get; set; }
    public long? SequenceNumber { get; set; }
}
