/*
 * Generic entity operations for document statuses, with no members of its own.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IDocumentStatusService : IEntityService<DocumentStatus>
{
}
