using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

/// <summary>
/// Entity service for DocumentType; all behavior comes from DBBaseEntityService with this repository.
/// </summary>
public class DBDocumentTypeService : DBBaseEntityService<DocumentType>, IDocumentTypeService
{
    public DBDocumentTypeService(AppDbContext dbContext, IDocumentTypeRepository documentTypeRepository, IEntityEventStore entityEventStore) : base(dbContext, documentTypeRepository, entityEventStore)
    {
    }
}
