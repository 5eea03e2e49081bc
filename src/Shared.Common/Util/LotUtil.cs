/*
 * Builds an unsaved raw egg lot for a producer site and lay date, setting each reference as both
 * navigation and id. The code joins the site code and the lay date as yyyyMMdd, so two lots of one
 * site and lay date get the same code.
 */
using Shared.Common.Entities;

namespace Shared.Common.Util;

public static class LotUtil
{
    /// <summary>
    /// A new (unsaved) raw egg lot of a producer for one lay date, coded ProducerCode-yyyyMMdd.
    /// </summary>
    public static Lot CreateHatcheryLot(
        LotType hatcheryLotType,
        Series nextSerie,
        Product product,
        DateTime layDate,
        EggProductionSystem eggProductionSystem,
        string producerSiteCode)
    {
        // The ?. lets a null series through with a null id; the lot type, product and production
        // system have no such guard.
        return new Lot
        {
            Code = $"{producerSiteCode}-{layDate:yyyyMMdd}",
            LotType = hatcheryLotType,
            LotTypeId = hatcheryLotType.Id,
            Series = nextSerie,
            SeriesId = nextSerie?.Id,
            Product = product,
            ProductId = product.Id,
            LayDate = layDate,
            EggProductionSystem = eggProductionSystem,
            EggProductionSystemId = eggProductionSystem.Id,
            EggProducerCode = producerSiteCode,
        };
    }
}
