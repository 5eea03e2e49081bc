/*
 * Repository contract for Lot, adding nothing beyond the generic members.
 */
using Shared.Common.Entities;

namespace Shared.DB.Interfaces;

public interface ILotRepository : IRepository<Lot>
{
}
