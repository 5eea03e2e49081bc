/*
 * ProductType repository: the generic Repository behavior behind IProductTypeRepository, with
 * nothing added.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class ProductTypeRepository(AppDbContext dbContext) : Repository<ProductType>(dbContext), IProductTypeRepository
{
}
