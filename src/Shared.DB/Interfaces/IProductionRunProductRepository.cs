/*
 * Repository contract for ProductionRunProduct, with only the generic IRepository members.
 */
using Shared.Common.Entities;

namespace Shared.DB.Interfaces;

public interface IProductionRunProductRepository : IRepository<ProductionRunProduct>
{
}
