/*
 * Kinds of document line; the explicit values keep stored numbers fixed if members are reordered.
 */
namespace Shared.Common.Enums;

public enum DocumentLineType
{
    Movement = 0,
    Result = 1,
    ComponentSupply = 2,
    ProductionBatchConsumptionDocumentLine = 3,
    ProductionBatchConsumableDocumentLine = 4,
}
