/*
 * Wires the shared database layer into dependency injection in one call; the caller supplies only
 * the context configuration. The context, repositories, services, helpers and event store all live
 * per scope, so everything resolved within one scope shares a single AppDbContext. A repository
 * write that clears the change tracker therefore clears it for every other component in that
 * scope, and bulk deletes in services run on that same context.
 */
using Data.Context.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Shared.Common.Interfaces;
using Shared.Common.Services;
using Shared.DB.Interfaces;
using Shared.DB.Repositories;
using Shared.DB.Services;
using Shared.Events;
using Shared.Events.Interfaces;

namespace Shared.DB;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the database context, repositories, services, helpers and event store, scoped.
    /// </summary>
    public static IServiceCollection AddSharedDb(this IServiceCollection services, Action<DbContextOptionsBuilder> configureDbContext)
    {
        // The caller's action chooses the provider and connection; nothing here sets them.
        services.AddDbContext<AppDbContext>(configureDbContext);
        // One event store per scope, shared by every service that saves within it.
        services.AddScoped<IEntityEventStore, EntityEventStore>();

        // The open generic registration lets services take IRepository<X> for entities without a
        // dedicated repository, as DBDocumentService does for DocumentLine, DocumentLineAllocation
        // and StockMovement.
        services.AddScoped(typeof(IRepository<>), typeof(Repository<>));
        // Dedicated interfaces resolve to their subclasses, while IRepository<X> for the same
        // entity still resolves to the plain generic Repository<X>, a separate instance on the
        // same context.
        services.AddScoped<IDocumentRepository, DocumentRepository>();
        services.AddScoped<IDocumentStatusRepository, DocumentStatusRepository>();
        services.AddScoped<IDocumentTypeRepository, DocumentTypeRepository>();
        services.AddScoped<ILocationRepository, LocationRepository>();
        services.AddScoped<ILotRepository, LotRepository>();
        services.AddScoped<ILotTypeRepository, LotTypeRepository>();
        services.AddScoped<IProductRepository, ProductRepository>();
        services.AddScoped<IProductionBatchRepository, ProductionBatchRepository>();
        services.AddScoped<IProductionRunRepository, ProductionRunRepository>();
        services.AddScoped<IProductionRunBoxRepository, ProductionRunBoxRepository>();
        services.AddScoped<IProductionRunProductRepository, ProductionRunProductRepository>();
        services.AddScoped<IProductionRunProductBatchRepository, ProductionRunProductBatchRepository>();
        services.AddScoped<IProductionRunStatusRepository, ProductionRunStatusRepository>();
        services.AddScoped<IProductionRunSupplyRepository, ProductionRunSupplyRepository>();
        services.AddScoped<IProductionRunSupplyBatchRepository, ProductionRunSupplyBatchRepository>();
        services.AddScoped<IProductionRunSupplyStatusRepository, ProductionRunSupplyStatusRepository>();
        services.AddScoped<IProductionStateRepository, ProductionStateRepository>();
        services.AddScoped<IProductPackagingRepository, ProductPackagingRepository>();
        services.AddScoped<IProductTypeRepository, ProductTypeRepository>();
        services.AddScoped<ITerminalRepository, TerminalRepository>();
        services.AddScoped<ITradeLotRepository, TradeLotRepository>();
        services.AddScoped<IUOMRepository, UOMRepository>();

        // Each service interface maps to its database-backed class; their constructors take the
        // repositories registered above, so resolution fails if one of those is removed.
        services.AddScoped<IDocumentService, DBDocumentService>();
        services.AddScoped<IDocumentStatusService, DBDocumentStatusService>();
        services.AddScoped<IDocumentTypeService, DBDocumentTypeService>();
        services.AddScoped<ILocationService, DBLocationService>();
        services.AddScoped<ILotService, DBLotService>();
        services.AddScoped<ILotTypeService, DBLotTypeService>();
        services.AddScoped<IProductService, DBProductService>();
        services.AddScoped<IProductionBatchService, DBProductionBatchService>();
        services.AddScoped<IProductionRunStatusService, DBProductionRunStatusService>();
        services.AddScoped<IProductionRunSupplyStatusService, DBProductionRunSupplyStatusService>();
        services.AddScoped<IProductionStateService, DBProductionStateService>();
        services.AddScoped<IProductPackagingService, DBProductPackagingService>();
        services.AddScoped<IProductTypeService, DBProductTypeService>();
        services.AddScoped<ITerminalService, DBTerminalService>();
        services.AddScoped<ITradeLotService, DBTradeLotService>();
        services.AddScoped<IUOMService, DBUOMService>();
        // Takes only the context and reads stock movements without a repository.
        services.AddScoped<IInventoryService, DBInventoryService>();
        services.AddScoped<ISequenceCounterService, DBSequenceCounterService>();
        services.AddScoped<IProductionRunService, DBProductionRunService>();

        // Helpers are registered as concrete types, so consumers inject the class itself rather
        // than an interface.
        services.AddScoped<ProductionReplenishmentService>();
        services.AddScoped<StockMovementHelperService>();
        services.AddScoped<TerminalHelperService>();

        // Returns the same collection so registrations can be chained.
        return services;
    }
}
