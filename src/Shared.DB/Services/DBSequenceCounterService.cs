/*
 * Allocates lot numbers from one SequenceCounter row per calendar day, creating that row the first
 * time a date is used.
 */
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.DB.Interfaces;

namespace Shared.DB.Services;

/// <summary>
/// Hands out lot numbers 1, 2, 3 … per production date from a stored counter.
/// </summary>
public class DBSequenceCounterService(IRepository<SequenceCounter> sequenceCounterRepository) : ISequenceCounterService
{
    private readonly IRepository<SequenceCounter> _sequenceCounterRepository = sequenceCounterRepository;

    public async Task<long> AllocateNextLotNumberAsync(DateTime date)
    {
        // The time part is dropped, so 08:00 and 17:30 on the same day share one counter. A new
        // day's counter starts at Value 0 and so yields 1.
        SequenceCounter counter = await _sequenceCounterRepository.FindByAsync(x => x.Date, date.Date)
            ?? new SequenceCounter { Date = date.Date };
        counter.Value += 1;

        // A counter without an Id was created just above and is added rather than updated.
        if (counter.Id is null)
        {
            await _sequenceCounterRepository.AddAsync(counter);
        }
        else
        {
            await _sequenceCounterRepository.UpdateAsync(counter);
        }

        return counter.Value;
    }
}
