/*
 * DocumentStatus repository: generic Repository behavior behind IDocumentStatusRepository, with
 * nothing added or overridden.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DocumentStatusRepository(AppDbContext dbContext) : Repository<DocumentStatus>(dbContext), IDocumentStatusRepository
{
}
