/*
 * Lot service whose GetAllAsync also takes a LotFilter alongside the predicate, includes and
 * tracking flag.
 */
using System.Linq.Expressions;
using Shared.Common.Entities;
using Shared.Common.Filters;

namespace Shared.Common.Interfaces;

public interface ILotService : IEntityService<Lot>
{
    Task<List<Lot>> GetAllAsync(Expression<Func<Lot, bool>>? predicate = null, LotFilter? filter = null, string[]? includes = null, bool asTracking = false);
}
