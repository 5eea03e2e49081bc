/*
 * Repository contract for ProductionRunSupply, adding nothing beyond the generic members.
 */
using Shared.Common.Entities;

namespace Shared.DB.Interfaces;

public interface IProductionRunSupplyRepository : IRepository<ProductionRunSupply>
{
}
