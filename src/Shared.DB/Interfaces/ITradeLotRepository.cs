/*
 * Repository contract for TradeLot, adding nothing beyond the generic members.
 */
using Shared.Common.Entities;

namespace Shared.DB.Interfaces;

public interface ITradeLotRepository : IRepository<TradeLot>
{
}
