/*
 * DocumentType repository: the generic Repository behavior exposed through
 * IDocumentTypeRepository, unchanged.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DocumentTypeRepository(AppDbContext dbContext) : Repository<DocumentType>(dbContext), IDocumentTypeRepository
{
}
