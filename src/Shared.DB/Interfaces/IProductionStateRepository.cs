/*
 * Repository contract for ProductionState, adding nothing beyond the generic members.
 */
using Shared.Common.Entities;

namespace Shared.DB.Interfaces;

public interface IProductionStateRepository : IRepository<ProductionState>
{
}
