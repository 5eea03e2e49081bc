/*
 * Builds one LINQ predicate for lot queries from an optional caller expression and the optional
 * fields of a LotFilter. It then passes that predicate, the includes and the tracking flag to the
 * repository inherited from DBBaseEntityService. Each supplied condition is joined with AND.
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

public class DBLotService : DBBaseEntityService<Lot>, ILotService
{
    public DBLotService(AppDbContext dbContext, ILotRepository lotRepository, IEntityEventStore entityEventStore) : base(dbContext, lotRepository, entityEventStore)
    {
    }

    public async Task<List<Lot>> GetAllAsync(Expression<Func<Lot, bool>>? predicate = null, LotFilter? filter = null, string[]? includes = null, bool asTracking = false)
    {
        // Starting from true lets each And below narrow the set, so with no expression and no
        // filter the query excludes no lot.
        ExpressionStarter<Lot> where = PredicateBuilder.New<Lot>(true);
        if (predicate is not null)
        {
            where = where.And(predicate);
        }

        // An empty list adds no condition. A non-empty list also drops lots whose LotTypeId is
        // null.
        if (filter?.LotTypeIds is { Count: > 0 } lotTypeIds)
        {
            where = where.And(x => x.LotTypeId != null && lotTypeIds.Contains(x.LotTypeId.Value));
        }

        if (filter?.ProductId is Guid productId)
        {
            where = where.And(x => x.ProductId == productId);
        }

        if (filter?.PackingCenterLocationId is Guid packingCenterLocationId)
        {
            where = where.And(x => x.PackingCenterLocationId == packingCenterLocationId);
        }

        if (filter?.ProductionDate is DateTime productionDate)
        {
            where = where.And(x => x.ProductionDate == productionDate);
        }

        if (filter?.SequenceNumber is long sequenceNumber)
        {
            where = where.And(x => x.SequenceNumber == sequenceNumber);
        }

        return await _repository.GetAllAsync(where, includes, asTracking);
    }
}
