/*
 * Generic entity operations for terminals, with no members of its own.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface ITerminalService : IEntityService<Terminal>
{
}
