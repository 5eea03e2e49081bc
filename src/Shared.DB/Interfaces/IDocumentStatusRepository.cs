/*
 * Repository contract for DocumentStatus, with only the generic IRepository members.
 */
using Shared.Common.Entities;

namespace Shared.DB.Interfaces;

public interface IDocumentStatusRepository : IRepository<DocumentStatus>
{
}
