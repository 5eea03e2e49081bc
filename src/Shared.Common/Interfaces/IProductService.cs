/*
 * Product service whose GetAllAsync also takes a ProductFilter, plus a lookup of the raw-egg
 * product for a production system and egg defect, whose result may be null.
 */
using System.Linq.Expressions;
using Shared.Common.Entities;
using Shared.Common.Filters;

namespace Shared.Common.Interfaces;

public interface IProductService : IEntityService<Product>
{
    Task<List<Product>> GetAllAsync(Expression<Func<Product, bool>>? predicate = null, ProductFilter? filter = null, string[]? includes = null, bool asTracking = false);

    Task<Product?> FindRawEggProductWithDefectAsync(Guid eggProductionSystemId, Guid eggDefectId, string[]? includes = null);
}
