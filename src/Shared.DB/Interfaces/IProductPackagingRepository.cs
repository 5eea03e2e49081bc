/*
 * Repository contract for ProductPackaging, adding nothing beyond the generic members.
 */
using Shared.Common.Entities;

namespace Shared.DB.Interfaces;

public interface IProductPackagingRepository : IRepository<ProductPackaging>
{
}
