/*
 * Repository contract for LotType, with only the generic IRepository members.
 */
using Shared.Common.Entities;

namespace Shared.DB.Interfaces;

public interface ILotTypeRepository : IRepository<LotType>
{
}
