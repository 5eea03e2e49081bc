/*
 * Generic entity operations for production states, with no members of its own.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IProductionStateService : IEntityService<ProductionState>
{
}
