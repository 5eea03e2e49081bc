/*
 * Whether a stock movement goes in to (in_) or out of (out_) its location.
 */
namespace Shared.Common.Enums;

public enum StockMovementDirection
{
    in_ = 0,
    out_ = 1,
}
