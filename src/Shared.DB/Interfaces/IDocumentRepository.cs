/*
 * Repository contract for Document, adding nothing to the generic members.
 */
using Shared.Common.Entities;

namespace Shared.DB.Interfaces;

public interface IDocumentRepository : IRepository<Document>
{
}
