namespace Shared.Common.Registries;

/// <summary>
/// The trade lot code algorithms, by the key a terminal names.
/// </summary>
public class TradeLotCodeAlgorithmRegistry
{
    private readonly Dictionary<string, ITradeLotCodeAlgorithm> _algorithms;

    public TradeLotCodeAlgorithmRegistry()
    {
        _algorithms = new ITradeLotCodeAlgorithm[] { new ProducerDateTradeLotCodeAlgorithm() }.ToDictionary(x => x.Key);
    }

    public ITradeLotCodeAlgorithm? GetByKey(string key)
    {
        return _algorithms.GetValueOrDefault(key);
    }
}
