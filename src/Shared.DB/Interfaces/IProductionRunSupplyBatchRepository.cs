/*
 * Repository contract for ProductionRunSupplyBatch, with only the generic IRepository members.
 */
using Shared.Common.Entities;

namespace Shared.DB.Interfaces;

public interface IProductionRunSupplyBatchRepository : IRepository<ProductionRunSupplyBatch>
{
}
