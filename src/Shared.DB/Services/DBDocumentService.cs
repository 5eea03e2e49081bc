/*
 * SaveDocumentAsync takes the lines off the document, saves the header through the base SaveAsync,
 * which raises its created or updated event, deletes stored lines missing from the list, then
 * saves each line through SaveDocumentLineAsync. That method repeats the pattern for allocations
 * and inserts any new lot first. Last, the document's movements are deleted in bulk and recreated
 * from the in-memory allocations. Child lists are restored in finally blocks, so the caller's
 * graph looks unchanged afterwards, also when a step throws.
 */
using Data.Context.DbContexts;
using Microsoft.EntityFrameworkCore;
using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.Interfaces;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

/// <summary>
/// Saves documents with their lines and allocations, and keeps each document's stock movements:
/// every allocation with an origin and a destination moves its quantity, in the product main
/// unit, out of the one and into the other.
/// </summary>
public class DBDocumentService : DBBaseEntityService<Document>, IDocumentService
{
    private readonly IRepository<DocumentLine> _documentLineRepository;
    private readonly IRepository<DocumentLineAllocation> _documentLineAllocationRepository;
    private readonly IRepository<StockMovement> _stockMovementRepository;
    private readonly ILotRepository _lotRepository;

    public DBDocumentService(
        AppDbContext dbContext,
        IDocumentRepository documentRepository,
        IRepository<DocumentLine> documentLineRepository,
        IRepository<DocumentLineAllocation> documentLineAllocationRepository,
        IRepository<StockMovement> stockMovementRepository,
        ILotRepository lotRepository,
        IEntityEventStore entityEventStore) : base(dbContext, documentRepository, entityEventStore)
    {
        _documentLineRepository = documentLineRepository;
        _documentLineAllocationRepository = documentLineAllocationRepository;
        _stockMovementRepository = stockMovementRepository;
        _lotRepository = lotRepository;
    }

    /// <summary>
    /// Null when no document refers to the batch.
    /// </summary>
    public async Task<Document?> FindByProductionBatchIdAsync(Guid productionBatchId, string[]? includes = null)
    {
        return await _repository.FindByAsync(x => x.ProductionBatchId, productionBatchId, includes);
    }

    /// <summary>
    /// Saves the document, its lines and allocations (deleting those no longer listed) and a new
    /// lot an allocation carries, then rewrites the document's stock movements.
    /// </summary>
    public async Task<Guid> SaveDocumentAsync(Document document)
    {
        // A null list counts as no lines, so every stored line of the document is deleted.
        List<DocumentLine> documentLines = document.DocumentLines ?? new List<DocumentLine>();
        document.DocumentLines = null;

        try
        {
            Guid documentId = await SaveAsync(document);

            // Stored lines whose Id is not in the incoming list are deleted; new lines have a null
            // Id, which matches none. E.g. stored {A, B} and incoming {A, new} deletes B.
            List<DocumentLine> documentLinesInDb = await _documentLineRepository.GetByAsync(x => x.DocumentId, documentId);
            foreach (DocumentLine item in documentLinesInDb.ExceptBy(documentLines.Select(x => x.Id), x => x.Id).ToList())
            {
                await _documentLineRepository.DeleteAsync(item);
            }

            foreach (DocumentLine documentLine in documentLines)
            {
                // Set on every line, so new lines and lines from another document point at this
                // document's Id.
                documentLine.DocumentId = documentId;
                await SaveDocumentLineAsync(documentLine);
            }

            // Uses the in-memory lines and allocations rather than a reload, so movements follow
            // exactly what was passed in.
            await RewriteStockMovementsAsync(document, documentLines);

            return documentId;
        }
        finally
        {
            document.DocumentLines = documentLines;
        }
    }

    private async Task SaveDocumentLineAsync(DocumentLine documentLine)
    {
        List<DocumentLineAllocation> allocations = documentLine.DocumentLineAllocations ?? new List<DocumentLineAllocation>();
        documentLine.DocumentLineAllocations = null;

        try
        {
            await SaveRowAsync(_documentLineRepository, documentLine);

            // The Id has a value here, because AddAsync assigned one to a new line in
            // SaveRowAsync.
            List<DocumentLineAllocation> allocationsInDb = await _documentLineAllocationRepository.GetByAsync(x => x.DocumentLineId, documentLine.Id!.Value);
            foreach (DocumentLineAllocation item in allocationsInDb.ExceptBy(allocations.Select(x => x.Id), x => x.Id).ToList())
            {
                await _documentLineAllocationRepository.DeleteAsync(item);
            }

            foreach (DocumentLineAllocation allocation in allocations)
            {
                // A lot without an Id is inserted first; AddAsync sets its Id on the same
                // instance, so the allocation's write can copy it into its lot key through the
                // generic reference-key copy.
                if (allocation.Lot is { Id: null } newLot)
                {
                    await _lotRepository.AddAsync(newLot);
                }

                // Taken from the line, which SaveDocumentAsync already pointed at the saved
                // document.
                allocation.DocumentId = documentLine.DocumentId;
                allocation.DocumentLineId = documentLine.Id;
                await SaveRowAsync(_documentLineAllocationRepository, allocation);
            }
        }
        finally
        {
            documentLine.DocumentLineAllocations = allocations;
        }
    }

    private async Task RewriteStockMovementsAsync(Document document, List<DocumentLine> documentLines)
    {
        Guid? documentId = document.Id;
        // ExecuteDeleteAsync runs directly in the database, bypassing the change tracker, the
        // repositories and the event store; the movements are then rebuilt in full.
        await _dbContext.StockMovements.Where(x => x.DocumentId == documentId).ExecuteDeleteAsync();

        foreach (DocumentLineAllocation allocation in documentLines.SelectMany(x => x.DocumentLineAllocations ?? new List<DocumentLineAllocation>()))
        {
            // Allocations missing either location are still saved as rows but produce no movement.
            if (allocation.OriginLocationId is null || allocation.DestinationLocationId is null)
            {
                continue;
            }

            // Converted to the main unit: 3 boxes at 12/1 give 36, and 30 units at 1/6 give 5. A
            // zero denominator throws DivideByZeroException.
            decimal quantity = allocation.Quantity * allocation.UOMToMainNumerator / allocation.UOMToMainDenominator;
            // Each allocation yields a pair, out at the origin and in at the destination, each
            // naming the other as counterpart, with the same quantity.
            await _stockMovementRepository.AddAsync(CreateStockMovement(document, allocation, StockMovementDirection.out_, allocation.OriginLocationId, allocation.DestinationLocationId, quantity));
            await _stockMovementRepository.AddAsync(CreateStockMovement(document, allocation, StockMovementDirection.in_, allocation.DestinationLocationId, allocation.OriginLocationId, quantity));
        }
    }

    private static StockMovement CreateStockMovement(Document document, DocumentLineAllocation allocation, StockMovementDirection direction, Guid? locationId, Guid? counterpartLocationId, decimal quantity)
    {
        // The date comes from the document; both movements of a pair carry the origin handling
        // unit, including the in movement at the destination.
        return new StockMovement
        {
            DocumentId = document.Id,
            Date = document.Date,
            Direction = direction,
            LocationId = locationId,
            CounterpartLocationId = counterpartLocationId,
            ProductId = allocation.ProductId,
            LotId = allocation.LotId,
            HandlingUnitId = allocation.OriginHandlingUnitId,
            Quantity = quantity
        };
    }

    /// <summary>
    /// Adds for a null Id, updates otherwise; unlike SaveAsync it raises no events, so lines and
    /// allocations produce no entity events.
    /// </summary>
    private static async Task SaveRowAsync<T>(IRepository<T> repository, T entity) where T : BaseEntity
    {
        if (entity.Id is null)
        {
            await repository.AddAsync(entity);
        }
        else
        {
            await repository.UpdateAsync(entity);
        }
    }
}
