/*
 * Repository contract for DocumentType, adding nothing beyond the generic members.
 */
using Shared.Common.Entities;

namespace Shared.DB.Interfaces;

public interface IDocumentTypeRepository : IRepository<DocumentType>
{
}
