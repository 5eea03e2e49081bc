/*
 * Both lookups start from the base no-tracking Query with the caller's includes and keep runs
 * whose status code differs from the finished code, either the first for one egg grader or all of
 * them.
 */
using Data.Context.DbContexts;
using Microsoft.EntityFrameworkCore;
using Shared.Common.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// A run is unfinished while its status is not "finished".
/// </summary>
public class ProductionRunRepository(AppDbContext dbContext) : Repository<ProductionRun>(dbContext), IProductionRunRepository
{
    /// <summary>
    /// Compared against ProductionRunStatus.Code, so a status whose code is exactly this string
    /// marks a run as done.
    /// </summary>
    private const string FinishedCode = "finished";

    /// <summary>
    /// When a grader has several unfinished runs, the query has no ordering, so which one comes
    /// back is up to the database.
    /// </summary>
    public async Task<ProductionRun?> FindUnfinishedByEggGraderIdAsync(Guid eggGraderId, string[]? includes = null)
    {
        // Copied into a local so the query closes over a variable, which EF Core sends as a
        // parameter rather than a literal.
        string finishedCode = FinishedCode;
        return await Query(includes)
            .Where(x => x.EggGraderId == eggGraderId && x.ProductionRunStatus!.Code != finishedCode)
            .FirstOrDefaultAsync();
    }

    public async Task<List<ProductionRun>> GetUnfinishedAsync(string[]? includes = null)
    {
        string finishedCode = FinishedCode;
        return await Query(includes)
            .Where(x => x.ProductionRunStatus!.Code != finishedCode)
            .ToListAsync();
    }
}
