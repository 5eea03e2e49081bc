/*
 * Checks a run in a fixed order and returns the first failure: grader, origin, destination,
 * packing centre, then lanes. Each reference counts as set when either the navigation or its id is
 * present.
 */
using Shared.Common.Entities;

namespace Shared.Common.Validators;

/// <summary>
/// The rules a production run keeps whenever it is saved.
/// </summary>
public class ProductionRunValidator
{
    public ProductionRunValidationResult Validate(ProductionRun productionRun)
    {
        if (productionRun.EggGrader is null && productionRun.EggGraderId is null)
        {
            return new(false, "classificadora não definida");
        }

        if (productionRun.OriginLocation is null && productionRun.OriginLocationId is null)
        {
            return new(false, "local de origem não definido");
        }

        if (productionRun.DestinationLocation is null && productionRun.DestinationLocationId is null)
        {
            return new(false, "local de destino não definido");
        }

        if (productionRun.PackingCenterLocation is null && productionRun.PackingCenterLocationId is null)
        {
            return new(false, "centro de embalagem não definido");
        }

        // A lane feeds one product at a time.
        int? sharedLane = (productionRun.ProductionRunProducts ?? [])
            .Where(x => x.ProductionState?.Code == "inProgress")
            .SelectMany(x => x.Lanes.Distinct())
            .GroupBy(x => x)
            .FirstOrDefault(x => x.Count() > 1)?.Key;
        // Lanes are de-duplicated per product before grouping, so a product listing lane 2 twice
        // passes. In-progress products on lanes [1, 2] and [2, 3] fail on lane 2.
        if (sharedLane is not null)
        {
            return new(false, $"a linha {sharedLane} está em mais do que um produto em produção");
        }

        return new(true);
    }
}
