/*
 * Manages production runs from the shop floor. Starting a run product checks its supplies and
 * replenishment, takes its lanes away from the run's other active products, links the active
 * production batch and marks the product in progress. Production batch "LP" documents are found or
 * created using the series of the egg grader's main production terminal. The awaiting-confirmation
 * flag on a batch is saved inside the shared save gate and a database transaction. Small static
 * helpers read BOM and packaging quantities and get or create the component supply line for an egg
 * product on a batch document.
 */
using Data.Context.DbContexts;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.Exceptions;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Registries;
using Shared.Common.Services;
using Shared.Common.Validators;
using Shared.DB.Interfaces;
using Shared.DB.Helper;
using Shared.Common.Util;

namespace Shared.DB.Services;

/// <summary>
/// Database service for managing production runs and their operational lifecycle.
/// </summary>
/// <remarks>
/// Handles production run creation, product additions, start/stop operations, and lifecycle management.
/// Inherits base CRUD operations and adds specialized validation and facade coordination methods.
/// </remarks>
/// <seealso cref="Shared.DB.Helper.DBBaseEntityService{ProductionRun}"/>
/// <seealso cref="Shared.Common.Interfaces.IProductionRunService"/>
/// <seealso cref="Shared.Common.Validators.ProductionRunValidator"/>
public partial class DBProductionRunService(
    AppDbContext dbContext,
    IDocumentService documentService,
    IDocumentStatusService documentStatusService,
    IDocumentTypeService documentTypeService,
    IInventoryService inventoryService,
    ILocationService locationService,
    ILotService lotService,
    ILotTypeService lotTypeService,
    IProductService productService,
    IProductionBatchRepository productionBatchRepository,
    IProductionBatchService productionBatchService,
    ProductionReplenishmentService productionReplenishmentService,
    IProductionRunRepository productionRunRepository,
    IProductionRunBoxRepository productionRunBoxRepository,
    IProductionRunProductRepository productionRunProductRepository,
    IProductionRunProductBatchRepository productionRunProductBatchRepository,
    IProductionRunStatusService productionRunStatusService,
    IProductionRunSupplyRepository productionRunSupplyRepository,
    IProductionRunSupplyBatchRepository productionRunSupplyBatchRepository,
    IProductionRunSupplyStatusRepository productionRunSupplyStatusRepository,
    ISequenceCounterService sequenceCounterService,
    StockMovementHelperService stockMovementHelperService,
    IProductionStateRepository productionStateRepository,
    ITerminalService terminalService,
    TerminalHelperService terminalHelperService,
    Shared.Common.Interfaces.ITradeLotService tradeLotService,
    IUOMService uomService,
    Shared.Events.Interfaces.IEntityEventStore entityEventStore)
    : DBBaseEntityService<ProductionRun>(dbContext, productionRunRepository, entityEventStore), IProductionRunService
{

    private readonly IDocumentService _documentService = documentService;
    private readonly IDocumentStatusService _documentStatusService = documentStatusService;
    private readonly IDocumentTypeService _documentTypeService = documentTypeService;
    private readonly IInventoryService _inventoryService = inventoryService;
    private readonly ILocationService _locationService = locationService;
    private readonly ILotService _lotService = lotService;
    private readonly ILotTypeService _lotTypeService = lotTypeService;
    private readonly IProductService _productService = productService;
    private readonly IProductionBatchRepository _productionBatchRepository = productionBatchRepository;
    private readonly IProductionBatchService _productionBatchService = productionBatchService;
    private readonly ProductionReplenishmentService _productionReplenishmentService = productionReplenishmentService;
    private readonly IProductionRunRepository _productionRunRepository = productionRunRepository;
    private readonly IProductionRunBoxRepository _productionRunBoxRepository = productionRunBoxRepository;
    private readonly IProductionRunProductRepository _productionRunProductRepository = productionRunProductRepository;
    private readonly IProductionRunProductBatchRepository _productionRunProductBatchRepository = productionRunProductBatchRepository;
    private readonly IProductionRunStatusService _productionRunStatusService = productionRunStatusService;
    private readonly IProductionRunSupplyRepository _productionRunSupplyRepository = productionRunSupplyRepository;
    private readonly IProductionRunSupplyBatchRepository _productionRunSupplyBatchRepository = productionRunSupplyBatchRepository;
    private readonly IProductionRunSupplyStatusRepository _productionRunSupplyStatusRepository = productionRunSupplyStatusRepository;
    private readonly ISequenceCounterService _sequenceCounterService = sequenceCounterService;
    private readonly StockMovementHelperService _stockMovementHelperService = stockMovementHelperService;
    private readonly IProductionStateRepository _productionStateRepository = productionStateRepository;
    private readonly ITerminalService _terminalService = terminalService;
    private readonly TerminalHelperService _terminalHelperService = terminalHelperService;
    private readonly Shared.Common.Interfaces.ITradeLotService _tradeLotService = tradeLotService;
    private readonly IUOMService _uomService = uomService;

    // The validator and the trade lot code registry are built directly with new, so each instance
    // of this service has its own copies rather than injected ones.
    private readonly ProductionRunValidator _productionRunValidator = new();
    private readonly TradeLotCodeAlgorithmRegistry _tradeLotCodeAlgorithmRegistry = new();

    // Works only on the in-memory models and never saves; the new state, start date, batch link
    // and the lane and state changes on sibling products must be persisted by the caller. The
    // productionStates list must contain an "inProgress" entry, or First throws
    // InvalidOperationException.
    private async Task StartProductionCoreAsync(
        ProductionRunProductModel productionRunProductModel,
        List<ProductionState> productionStates)
    {
        ProductionRunModel productionRun = productionRunProductModel.ProductionRun;

        // Find supplies for the production batch
        List<ProductionRunSupplyModel> productionRunSupplies = productionRun.GetSuppliesForProduct(productionRunProductModel);

        // A product with no matching supplies cannot start, and a plain Exception is thrown rather
        // than a typed one.
        if (productionRunSupplies.Count == 0)
        {
            throw new Exception("Fornecimento não encontrado");
        }

        // Only the first supply's active production batch is used, and it must exist. When several
        // supplies match, the order returned by GetSuppliesForProduct decides which batch is
        // linked.
        ProductionRunSupplyModel firstSupply = productionRunSupplies[0];
        ProductionBatchModel currentProductionBatch = firstSupply.ActiveProductionBatch
            ?? throw new Exception("Nenhum lote de produção ativo");

        // Check for necessary replenishments
        if (!await _productionReplenishmentService.HasNecessaryReplenishmentsAsync(productionRun, productionRunProductModel.Id!.Value, false))
        {
            // Both this check and the one above run before AdjustOtherProductionsLanes, so a
            // failure here leaves the other products' lanes and states unchanged. Id must be set
            // on the product model, because Id!.Value throws on null.
            throw new Exception("Fornecimento insuficiente para iniciar produção");
        }

        // Adjust lanes for other active products in the same run, stopping them if they have no more lanes
        await AdjustOtherProductionsLanes(productionRunProductModel);

        // Start the production
        productionRunProductModel.StartDate ??= DateTime.Now;

        // StartDate is only filled when it is empty, so a restart keeps the first start time. A
        // batch link is added at most once per production batch. Stopping and restarting on batch
        // B adds nothing. Restarting after the active batch has moved to C adds a second link for
        // C.
        if (productionRunProductModel.ProductionRunProductBatches.FirstOrDefault(x =>
            x.ProductionBatch.Id == currentProductionBatch.Id) == null)
        {
            // The new link holds only the batch id, with the product model as its parent. Adding
            // it to ProductionRunProductBatches is what puts it in the saved graph.
            ProductionRunProductBatchModel productionRunProductBatch = new(
                new ProductionRunProductBatch { ProductionBatchId = currentProductionBatch.Id },
                productionRunProductModel);
            productionRunProductModel.ProductionRunProductBatches.Add(productionRunProductBatch);
        }

        // The product is set to in progress only after every check has passed.
        productionRunProductModel.ProductionState = productionStates.First(
            ps => ps.Code == "inProgress");
    }

    // Gives the current product sole use of its lanes. Example: if the current product has lanes
    // {1,2}, another with {2,3} keeps {3} and its state. Another with {1,2} is left with none and,
    // if it was "inProgress", becomes "stopped". A product that ends with no lanes but was not in
    // progress keeps its state. The production states are loaded again on every call.
    private async Task AdjustOtherProductionsLanes(ProductionRunProductModel productionRunProductModel)
    {
        ProductionRunModel productionRunModel = productionRunProductModel.ProductionRun;

        List<ProductionState> productionStates = await _productionStateRepository.GetAllAsync();

        // Check the other active productions of the run to stop them if their lanes are taken
        foreach (ProductionRunProductModel otherProductionRunProduct in productionRunModel.ActiveProductionRunProducts)
        {
            // The current one is ignored
            if (otherProductionRunProduct == productionRunProductModel)
            {
                // The comparison is by reference, so the same product must appear as the same
                // model instance in ActiveProductionRunProducts.
                continue;
            }

            // Remove the lanes from the other production
            foreach (int lane in otherProductionRunProduct.Lanes
                .Where(lane => productionRunProductModel.Lanes.Contains(lane))
                .ToList())
            {
                // The ToList snapshot lets lanes be removed from Lanes without changing the
                // sequence being enumerated.
                otherProductionRunProduct.Lanes.Remove(lane);
            }

            // If the production doesn't have lanes, stop it
            if (otherProductionRunProduct.Lanes.Count == 0 && otherProductionRunProduct.ProductionState.Code == "inProgress")
            {
                // A "stopped" production state must exist, or First throws.
                otherProductionRunProduct.ProductionState = productionStates.First(
                    ps => ps.Code == "stopped");
            }
        }
    }

    /// <summary>
    /// Gets the currently unfinished production run of an egg grader.
    /// </summary>
    public async Task<ProductionRun?> FindUnfinishedByEggGraderIdAsync(
        Guid eggGraderId,
        string[]? includes = null)
    {
        // Passes straight through to the repository; includes names the related data to load with
        // the run.
        return await _productionRunRepository.FindUnfinishedByEggGraderIdAsync(eggGraderId, includes);
    }

    /// <summary>
    /// Gets all unfinished production runs across all egg graders.
    /// </summary>
    public async Task<List<ProductionRun>> GetUnfinishedAsync(string[]? includes = null)
    {
        // Passes straight through to the repository, with the same includes behaviour.
        return await _productionRunRepository.GetUnfinishedAsync(includes);
    }

    // Gets the batch's document, creating it on first use. After creation the document is read
    // back with the same includes, so the returned model always has its lines and related data
    // loaded. productionBatch.Id must not be null.
    private async Task<DocumentModel> GetProductionBatchDocumentAsync(
        ProductionBatchModel productionBatch)
    {
        // Check if already exists a production batch document
        Document? productionBatchDocument = await _documentService.FindByProductionBatchIdAsync(productionBatch.Id!.Value, DocumentUtil.DocumentLPIncludes);

        // If not found, create a new production batch document
        if (productionBatchDocument == null)
        {
            // Creation saves the document at once and returns only its id.
            Guid productionBatchDocumentId = await CreateProductionBatchDocument(productionBatch);
            productionBatchDocument = await _documentService.FindByIdAsync(productionBatchDocumentId, DocumentUtil.DocumentLPIncludes);
        }

        // This is reached only when the document still cannot be loaded after it was created.
        if (productionBatchDocument == null)
        {
            throw new ProductionBatchDocumentNotFoundException();
        }

        return new DocumentModel(productionBatchDocument);
    }

    /// <summary>
    /// Deduces the production series for an egg grader using terminal information.
    /// </summary>
    public async Task<Series> DeduceProductionSeriesAsync(
        Guid eggGraderId)
    {
        // The series comes only from the main production terminal. A terminal without a series
        // makes deduction fail with an exception.
        Terminal terminal = await _terminalHelperService.GetMainProductionTerminalAsync(eggGraderId);

        if (terminal.Series == null)
        {
            throw new Exception("Não foi possível deduzir serie de produção");
        }

        return terminal.Series;
    }

    // Builds and saves an "LP" document in the "in_progress" status, dated now and with nothing
    // produced yet. It copies the egg grader and the origin and destination locations from the
    // batch's run. EggGraderId and EggGrader must be set on the run. Both codes must exist in the
    // lookup lists, or First throws.
    private async Task<Guid> CreateProductionBatchDocument(
        ProductionBatchModel productionBatch)
    {
        List<DocumentType> documentTypes = await _documentTypeService.GetAllAsync();
        List<DocumentStatus> documentStatuses = await _documentStatusService.GetAllAsync();

        Series series = await DeduceProductionSeriesAsync(productionBatch.ProductionRun.EggGraderId!.Value);
        DocumentType documentType = documentTypes.First(dt => dt.Code == "LP");
        DocumentStatus documentStatus = documentStatuses.First(ds => ds.Code == "in_progress");

        Document document = new()
        {
            Date = DateTime.Now,
            Series = series,
            DocumentType = documentType,
            DocumentStatus = documentStatus,
            EggGrader = productionBatch.ProductionRun.EggGrader!.GetEntity(),
            OriginLocation = productionBatch.ProductionRun.OriginLocation,
            DestinationLocation = productionBatch.ProductionRun.DestinationLocation,
            QuantityProduced = 0,
            ProductionBatchId = productionBatch.Id,
        };

        // Returns the id given by SaveDocumentAsync, which the caller uses to read the document
        // back.
        return await _documentService.SaveDocumentAsync(document);
    }

    /// <summary>
    /// Sets a flag indicating that a batch is awaiting confirmation.
    /// This persists the flag.
    /// </summary>
    public async Task SetBatchAwaitingConfirmationAsync(
        Guid productionRunId,
        Guid productionBatchId,
        bool value)
    {
        // The gate lets only one save through at a time among callers sharing it, and finally
        // releases it even when the update throws.
        await _saveGate.WaitAsync();
        try
        {
            // The run is read and the batch updated inside one transaction, so a failure rolls
            // back before the exception is rethrown.
            using var transaction = await _dbContext.Database.BeginTransactionAsync();

            try
            {
                // load needed entities
                ProductionRun loadedProductionRun = (await FindByIdAsync(productionRunId, ProductionRunUtil.Includes))
                   ?? throw new ProductionRunNotFoundException("ProductionRun not found.");

                // A missing batch also raises ProductionRunNotFoundException. A null
                // ProductionBatches collection ends in the same throw through the
                // null-conditional.
                ProductionBatch productionBatch = loadedProductionRun.ProductionBatches?
                    .FirstOrDefault(pb => pb.Id == productionBatchId)
                    ?? throw new ProductionRunNotFoundException("ProductionBatch not found.");

                productionBatch.IsAwaitingConfirmation = value;

                await _productionBatchRepository.UpdateAsync(productionBatch);
                await transaction.CommitAsync();
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }
        finally
        {
            _saveGate.Release();
        }
    }

    // Turns a missing unfinished run into ProductionRunNotFoundException and loads it with the
    // standard run includes.
    private async Task<ProductionRun> GetUnfinishedProductionRunAsync(Guid eggGraderId)
    {
        return await FindUnfinishedByEggGraderIdAsync(eggGraderId, ProductionRunUtil.Includes)
            ?? throw new ProductionRunNotFoundException("ProductionRun not found.");
    }

    // Returns the fresh eggs per BOM unit first and the packaging quantity second. Each defaults
    // to 1 when its source is missing. Example: a BOM of 30 fresh eggs and packaging of 10 gives
    // (30, 10); no BOM and no packaging gives (1, 1).
    private static(decimal, decimal) GetBomAndPackagingQuantities(ProductionRunProductModel productionRunProduct)
    {
        decimal eggCountToBox = 1;
        decimal packagingQuantity = 1;

        if (productionRunProduct.ProductPackaging != null)
        {
            packagingQuantity = productionRunProduct.ProductPackaging.Quantity;
        }

        if (productionRunProduct.BOM != null)
        {
            eggCountToBox = productionRunProduct.BOM.FreshEggQuantity;
        }

        return (eggCountToBox, packagingQuantity);
    }

    // Finds the line by its ComponentSupply type and product id, so each product has at most one
    // such line. A new line starts with zero ordered and delivered quantities, and the document
    // must already have an Id. Its UOM ratio is 1 over the product UOM factor cast to long, so a
    // factor of 30 gives 1/30 and any fractional part is truncated.
    private static DocumentLineModel GetOrCreateEggInputComponentLine(
        DocumentModel productionBatchDocument,
        Product product,
        UOM baseUnitUom)
    {
        // Update an existing component document line with product Fresh Egg
        DocumentLineModel? eggInputsLine = productionBatchDocument.DocumentLines.FirstOrDefault(dl =>
            dl.DocumentLineType == DocumentLineType.ComponentSupply &&
            dl.Product?.Id == product.Id);

        if (eggInputsLine == null)
        {
            eggInputsLine = new DocumentLineModel(
                new DocumentLine
                {
                    Product = product,
                    ProductId = product.Id,
                    DocumentLineType = DocumentLineType.ComponentSupply,
                    OrderedQuantity = 0,
                    Quantity = 0,
                    DocumentId = productionBatchDocument.Id!.Value,
                    UOM = baseUnitUom,
                    UOMToMainNumerator = 1,
                    UOMToMainDenominator = (long)product.UOM.Factor
                });
            // The new line is only added to the model's line list; it is saved only when the
            // document is.
            productionBatchDocument.DocumentLines.Add(eggInputsLine);
        }

        return eggInputsLine;
    }
}
