/*
 * Registers ProductPackaging as a database-backed entity service: the constructor only passes the
 * context, the packaging repository and the event store to DBBaseEntityService.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

public class DBProductPackagingService : DBBaseEntityService<ProductPackaging>, IProductPackagingService
{
    public DBProductPackagingService(AppDbContext dbContext, IProductPackagingRepository productPackagingRepository, IEntityEventStore entityEventStore) : base(dbContext, productPackagingRepository, entityEventStore)
    {
    }
}
