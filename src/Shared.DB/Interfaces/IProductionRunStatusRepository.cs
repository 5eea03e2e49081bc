/*
 * Repository contract for ProductionRunStatus, adding nothing beyond the generic members.
 */
using Shared.Common.Entities;

namespace Shared.DB.Interfaces;

public interface IProductionRunStatusRepository : IRepository<ProductionRunStatus>
{
}
