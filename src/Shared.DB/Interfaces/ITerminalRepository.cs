/*
 * Repository contract for Terminal, with only the generic IRepository members.
 */
using Shared.Common.Entities;

namespace Shared.DB.Interfaces;

public interface ITerminalRepository : IRepository<Terminal>
{
}
