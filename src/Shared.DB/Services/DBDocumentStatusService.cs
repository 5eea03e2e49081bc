using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

/// <summary>
/// Entity service for DocumentStatus; all behavior comes from DBBaseEntityService with this repository.
/// </summary>
public class DBDocumentStatusService : DBBaseEntityService<DocumentStatus>, IDocumentStatusService
{
    public DBDocumentStatusService(AppDbContext dbContext, IDocumentStatusRepository documentStatusRepository, IEntityEventStore entityEventStore) : base(dbContext, documentStatusRepository, entityEventStore)
    {
    }
}
