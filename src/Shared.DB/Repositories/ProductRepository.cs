/*
 * Product repository: generic Repository behavior exposed through IProductRepository, with nothing
 * added.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class ProductRepository(AppDbContext dbContext) : Repository<Product>(dbContext), IProductRepository
{
}
