/*
 * Repository contract for ProductionRunProductBatch, adding nothing beyond the generic members.
 */
using Shared.Common.Entities;

namespace Shared.DB.Interfaces;

public interface IProductionRunProductBatchRepository : IRepository<ProductionRunProductBatch>
{
}
