using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

/// <summary>
/// Entity service for Terminal; all behavior comes from DBBaseEntityService with this repository.
/// </summary>
public class DBTerminalService : DBBaseEntityService<Terminal>, ITerminalService
{
    public DBTerminalService(AppDbContext dbContext, ITerminalRepository terminalRepository, IEntityEventStore entityEventStore) : base(dbContext, terminalRepository, entityEventStore)
    {
    }
}
