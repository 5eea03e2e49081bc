/*
 * Generic entity operations for lot types, with no members of its own.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface ILotTypeService : IEntityService<LotType>
{
}
