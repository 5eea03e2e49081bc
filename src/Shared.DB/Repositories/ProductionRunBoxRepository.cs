using Data.Context.DbContexts;
using Microsoft.EntityFrameworkCore;
using Shared.Common.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Box codes are a two-letter prefix and nine digits; the next code is one past the highest
/// stored code with that prefix.
/// </summary>
public class ProductionRunBoxRepository(AppDbContext dbContext) : Repository<ProductionRunBox>(dbContext), IProductionRunBoxRepository
{
    public const string ManualPrefix = "MN";
    public const string SimulatedPrefix = "SM";

    public Task<string> GetNextManualBoxCodeAsync() => GetNextBoxCodeAsync(ManualPrefix);

    public Task<string> GetNextSimulatedBoxCodeAsync() => GetNextBoxCodeAsync(SimulatedPrefix);

    private async Task<string> GetNextBoxCodeAsync(string prefix)
    {
        List<string> codes = await _dbContext.ProductionRunBoxes.AsNoTracking()
            .Where(x => x.BoxCode.StartsWith(prefix))
            .Select(x => x.BoxCode)
            .ToListAsync();

        long highest = codes
            .Select(code => long.TryParse(code[prefix.Length..], out long number) ? number : 0)
            .DefaultIfEmpty(0)
            .Max();

        return prefix + ((highest + 1) % 1_000_000_000).ToString("D9");
    }
}
