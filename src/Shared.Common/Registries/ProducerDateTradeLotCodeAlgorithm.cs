using System.Globalization;
using Shared.Common.ValueObjects;

namespace Shared.Common.Registries;

/// <summary>
/// The egg producer site code followed by the production date as yyMMdd, e.g. "PT123240305".
/// </summary>
public class ProducerDateTradeLotCodeAlgorithm : ITradeLotCodeAlgorithm
{
    public const string AlgorithmKey = "producer-date";

    public string Key => AlgorithmKey;

    public Task<string> GenerateAsync(TradeLotGenerationContext context)
    {
        string producerCode = context.EggProducerSite?.Code ?? string.Empty;
        return Task.FromResult(producerCode + context.ProductionDate.ToString("yyMMdd", CultureInfo.InvariantCulture));
    }
}
