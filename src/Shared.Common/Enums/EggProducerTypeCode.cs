/*
 * Egg producer types, with explicit values as stored on trade lots.
 */
namespace Shared.Common.Enums;

public enum EggProducerTypeCode
{
    Biologico = 0,
    ArLivre = 1,
    Solo = 2,
    AviarioIntensivo = 3,
}
