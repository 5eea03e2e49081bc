/*
 * Document repository: the generic Repository behavior exposed through IDocumentRepository, with
 * no additions.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DocumentRepository(AppDbContext dbContext) : Repository<Document>(dbContext), IDocumentRepository
{
}
