/*
 * Trade lot service with a lookup by code whose result may be null.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface ITradeLotService : IEntityService<TradeLot>
{
    Task<TradeLot?> FindByCodeAsync(string code);
}
