using Shared.Common.Entities;

namespace Shared.Common.Util;

public static class ProductionBatchUtil
{
    public static readonly string[] Includes = ["EggProductionSystem", "PackingCenterLocation"];

    /// <summary>
    /// Output can be booked on a batch that has its codes, packing centre and egg production
    /// system.
    /// </summary>
    public static bool IsComplete(ProductionBatch productionBatch)
    {
        return !string.IsNullOrEmpty(productionBatch.BatchCode)
            && !string.IsNullOrEmpty(productionBatch.TradeLotCode)
            && productionBatch.PackingCenterLocation is not null
            && productionBatch.EggProductionSystem is not null;
    }
}
