using Shared.Common.ValueObjects;

namespace Shared.Common.Registries;

/// <summary>
/// Makes the trade lot code printed on the boxes of a batch.
/// </summary>
public interface ITradeLotCodeAlgorithm
{
    string Key { get; }

    Task<string> GenerateAsync(TradeLotGenerationContext context);
}
