namespace Shared.Common.Enums;

/// <summary>
/// How a supply feeds the grader: from stock replenished to the run, or from an accumulator
/// (the pavilion's belt) with no stock.
/// </summary>
public enum InfeedTypeCode
{
    Stock = 0,
    Accumulator = 1,
}
