/*
 * Generic entity operations for document types, with no members of its own.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IDocumentTypeService : IEntityService<DocumentType>
{
}
