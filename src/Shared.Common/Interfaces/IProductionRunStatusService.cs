/*
 * Generic entity operations for production run statuses, with no members of its own.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IProductionRunStatusService : IEntityService<ProductionRunStatus>
{
}
