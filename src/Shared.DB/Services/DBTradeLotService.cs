/*
 * Adds lookup of a trade lot by its Code to the shared entity service behaviour. The nullable
 * result is passed straight through from the repository's FindByAsync.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

public class DBTradeLotService : DBBaseEntityService<TradeLot>, ITradeLotService
{
    public DBTradeLotService(AppDbContext dbContext, ITradeLotRepository tradeLotRepository, IEntityEventStore entityEventStore) : base(dbContext, tradeLotRepository, entityEventStore)
    {
    }

    public async Task<TradeLot?> FindByCodeAsync(string code)
    {
        return await _repository.FindByAsync(x => x.Code, code);
    }
}
