using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

/// <summary>
/// Entity service for LotType; all behavior comes from DBBaseEntityService with this repository.
/// </summary>
public class DBLotTypeService : DBBaseEntityService<LotType>, ILotTypeService
{
    public DBLotTypeService(AppDbContext dbContext, ILotTypeRepository lotTypeRepository, IEntityEventStore entityEventStore) : base(dbContext, lotTypeRepository, entityEventStore)
    {
    }
}
