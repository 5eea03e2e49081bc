/*
 * Generic entity operations for units of measure, with no members of its own.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IUOMService : IEntityService<UOM>
{
}
