/*
 * Repository for production run boxes that also supplies the next manual or simulated box code.
 */
using Shared.Common.Entities;

namespace Shared.DB.Interfaces;

public interface IProductionRunBoxRepository : IRepository<ProductionRunBox>
{
    Task<string> GetNextManualBoxCodeAsync();

    Task<string> GetNextSimulatedBoxCodeAsync();
}
