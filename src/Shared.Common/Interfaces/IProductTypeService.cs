/*
 * Generic entity operations for product types, with no members of its own.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IProductTypeService : IEntityService<ProductType>
{
}
