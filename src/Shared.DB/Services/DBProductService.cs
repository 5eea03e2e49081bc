/*
 * Queries products through a LINQKit predicate built from an optional expression and a
 * ProductFilter. FindRawEggProductWithDefectAsync uses that same query to pick one raw egg product
 * for a production system and a defect. Filter fields left null, or given as empty lists, add no
 * condition, and the remaining ones are joined with AND before the repository call.
 */
using System.Linq.Expressions;
using Data.Context.DbContexts;
using LinqKit;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

public class DBProductService : DBBaseEntityService<Product>, IProductService
{
    public DBProductService(AppDbContext dbContext, IProductRepository productRepository, IEntityEventStore entityEventStore) : base(dbContext, productRepository, entityEventStore)
    {
    }

    public async Task<List<Product>> GetAllAsync(Expression<Func<Product, bool>>? predicate = null, ProductFilter? filter = null, string[]? includes = null, bool asTracking = false)
    {
        // Seeded with true, so a query with no conditions matches every product.
        ExpressionStarter<Product> where = PredicateBuilder.New<Product>(true);
        if (predicate is not null)
        {
            where = where.And(predicate);
        }

        // A null IsActive returns both active and inactive products.
        if (filter?.IsActive is bool isActive)
        {
            where = where.And(x => x.IsActive == isActive);
        }

        // In each id-list filter here, a product whose id is null never matches once the list has
        // entries.
        if (filter?.ProductTypeIds is { Count: > 0 } productTypeIds)
        {
            where = where.And(x => x.ProductTypeId != null && productTypeIds.Contains(x.ProductTypeId.Value));
        }

        if (filter?.EggProductionSystemIds is { Count: > 0 } eggProductionSystemIds)
        {
            where = where.And(x => x.EggProductionSystemId != null && eggProductionSystemIds.Contains(x.EggProductionSystemId.Value));
        }

        if (filter?.EggGradeIds is { Count: > 0 } eggGradeIds)
        {
            where = where.And(x => x.EggGradeId != null && eggGradeIds.Contains(x.EggGradeId.Value));
        }

        if (filter?.EggDefectIds is { Count: > 0 } eggDefectIds)
        {
            where = where.And(x => x.EggDefectId != null && eggDefectIds.Contains(x.EggDefectId.Value));
        }

        return await _repository.GetAllAsync(where, includes, asTracking);
    }

    /// <summary>
    /// The active raw egg product of a production system with the given defect (dirty, cracked).
    /// </summary>
    public async Task<Product?> FindRawEggProductWithDefectAsync(Guid eggProductionSystemId, Guid eggDefectId, string[]? includes = null)
    {
        // All four conditions apply together. For system S and defect D, only active products of
        // the raw egg type that carry both S and D qualify.
        List<Product> products = await GetAllAsync(null, new ProductFilter
        {
            IsActive = true,
            ProductTypeIds = [ProductType.RawEggId],
            EggProductionSystemIds = [eggProductionSystemId],
            EggDefectIds = [eggDefectId]
        }, includes);

        // If several products match, the repository's order decides which one is returned. If none
        // match, the result is null.
        return products.FirstOrDefault();
    }
}
