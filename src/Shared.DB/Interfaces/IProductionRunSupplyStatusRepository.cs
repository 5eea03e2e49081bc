/*
 * Repository contract for ProductionRunSupplyStatus, with only the generic IRepository members.
 */
using Shared.Common.Entities;

namespace Shared.DB.Interfaces;

public interface IProductionRunSupplyStatusRepository : IRepository<ProductionRunSupplyStatus>
{
}
