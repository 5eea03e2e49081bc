/*
 * Generic entity operations for run supply statuses, with no members of its own.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IProductionRunSupplyStatusService : IEntityService<ProductionRunSupplyStatus>
{
}
