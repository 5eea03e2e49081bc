/*
 * Generic entity operations for product packagings, with no members of its own.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IProductPackagingService : IEntityService<ProductPackaging>
{
}
