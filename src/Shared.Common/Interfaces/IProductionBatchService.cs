/*
 * Generic entity operations for production batches, with no members of its own.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IProductionBatchService : IEntityService<ProductionBatch>
{
}
