/*
 * Repository contract for ProductionBatch, with only the generic IRepository members.
 */
using Shared.Common.Entities;

namespace Shared.DB.Interfaces;

public interface IProductionBatchRepository : IRepository<ProductionBatch>
{
}
