/*
 * Document service that adds a save entry point and a lookup of the document for a production
 * batch.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IDocumentService : IEntityService<Document>
{
    Task<Guid> SaveDocumentAsync(Document document);

    Task<Document?> FindByProductionBatchIdAsync(Guid productionBatchId, string[]? includes = null);
}
