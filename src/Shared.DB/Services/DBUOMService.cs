using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

/// <summary>
/// Entity service for UOM; all behavior comes from DBBaseEntityService with this repository.
/// </summary>
public class DBUOMService : DBBaseEntityService<UOM>, IUOMService
{
    public DBUOMService(AppDbContext dbContext, IUOMRepository uomRepository, IEntityEventStore entityEventStore) : base(dbContext, uomRepository, entityEventStore)
    {
    }
}
