/*
 * Repository for production runs, adding lookups of unfinished runs, all of them or the one for an
 * egg grader.
 */
using Shared.Common.Entities;

namespace Shared.DB.Interfaces;

public interface IProductionRunRepository : IRepository<ProductionRun>
{
    Task<ProductionRun?> FindUnfinishedByEggGraderIdAsync(Guid eggGraderId, string[]? includes = null);

    Task<List<ProductionRun>> GetUnfinishedAsync(string[]? includes = null);
}
