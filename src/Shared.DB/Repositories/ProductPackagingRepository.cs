/*
 * ProductPackaging repository: the generic Repository behavior behind IProductPackagingRepository,
 * with nothing added or overridden.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class ProductPackagingRepository(AppDbContext dbContext) : Repository<ProductPackaging>(dbContext), IProductPackagingRepository
{
}
