/*
 * Allocates the next lot number for a production date.
 */
namespace Shared.Common.Interfaces;

public interface ISequenceCounterService
{
    Task<long> AllocateNextLotNumberAsync(DateTime date);
}
