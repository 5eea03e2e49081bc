/*
 * Builds the allocations on a production batch document for one production run product: raw egg
 * inputs, packing materials from the BOM and from the product packaging, and the finished product
 * itself. Each step first looks on the document line for an allocation that matches a set of keys
 * and creates a zero-quantity one only when none matches. Repeated calls therefore add quantity to
 * the same allocations rather than multiplying rows, and the line is refreshed after every change.
 * The egg and material methods tag each allocation with an output lot passed in.
 * AllocateFinishedProduct returns a Lot, taken from its finished product allocation.
 */
using LinqKit;

using Data.Context;

using Microsoft.EntityFrameworkCore;

using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Util;
using Shared.Common.ValueObjects;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Shared.DB.Services;

public partial class DBProductionRunService : DBBaseEntityService<ProductionRun>, IProductionRunService
{
	/// <summary>
	/// Spreads componentQuantity over every raw egg source feeding the product's grader zones, then
	/// evenly over the egg sizes mapped to the production lot's product. Accumulator supplies are
	/// handled first and stock replenishments second, and both use the same divisor.
	/// </summary>
	private async Task AllocateEggInputsAsync(
		ProductionRunModel productionRunModel,
		ProductionRunProductModel productionRunProduct,
		DocumentModel productionBatchDocument,
		ProductionBatchModel currentProductionBatch,
		IEnumerable<ProductionReplenishmentModel> replenishments,
		UOM baseUnitUom,
		Location productionLocation,
		decimal componentQuantity,
		Lot productionLot)
	{
		// Raw egg inputs are picked by product type code, so replenishments of any other type are
		// ignored here.
		var rawEggReplenishments = replenishments.Where(r => r.Product.ProductType.Code == "rawegg").ToList();
		// Starts as the number of raw egg replenishments; matching accumulator supplies are added
		// below, before anything is allocated. If there are no replenishments and no matching
		// supplies, nothing is allocated, so no division by zero happens.
		int rawEggDiv = rawEggReplenishments.Count;

		// Throws when the run has no grader; only zones that share at least one lane with the
		// product's lanes are kept.
		var zones = (productionRunModel.EggGrader ?? throw new ArgumentException("ProductionRunModel must have an EggGrader defined."))
			.Zones.Where(z => z.Lanes.Intersect(productionRunProduct.Lanes!).Any()).ToList();
		// A product whose lanes match no zone cannot be fed by any supply, so this is treated as a
		// configuration error.
		if (zones.Count == 0)
		{
			throw new Exception("EggGrader does not have any TrackGroupLaneMappings defined.");
		}

		var zoneIds = zones
			.Select(z => z.Id);

		// Each active accumulator supply feeding one of these zones counts as one more raw egg
		// source next to the stock replenishments, so every source gets the same share.
		rawEggDiv += (productionRunModel.ProductionRunSupplies ?? new ObservableCollection<ProductionRunSupplyModel>()).Count(s =>
			s.ProductionRunSupplyStatus.Code == "active" && s.InfeedTypeCode == InfeedTypeCode.Accumulator && s.ZoneIds.Intersect(zoneIds).Any());

		// If the lot's product has no egg size mappings, both inner loops do nothing, so the
		// division by the size count is never reached.
		var eggSizes = productionLot.Product.ProductEggSizeMappings.Select(x => x.EggSize);

		// Uses the same active-status and zone filters as the divisor count, so each supply that
		// is counted also receives its share.
		foreach (var productionRunSupply in productionRunModel.ProductionRunSupplies ?? new ObservableCollection<ProductionRunSupplyModel>())
		{
			if (productionRunSupply.ProductionRunSupplyStatus.Code == "active" &&
				productionRunSupply.ZoneIds.Intersect(zoneIds).Any())
			{
				if (productionRunSupply.InfeedTypeCode == InfeedTypeCode.Accumulator)
				{
					if (productionRunSupply.Pavillion is null)
					{
						throw new Exception("Pavillion is required for Accumulator infeed type.");
					}

					// The supply's production system must resolve to exactly one active grade A
					// raw egg product; zero or several matches throw below.
					var products = await _productService.GetAllAsync(
							filter: new ProductFilter
							{
								IsActive = true,
								ProductTypeIds = [ProductType.RawEggId],
								EggProductionSystemIds = [productionRunSupply.EggProductionSystem!.Id!.Value],
								EggGradeIds = [EggGrade.AId]
							},
							includes: ProductUtil.MinimalIncludes
						);

					if (products.Count != 1)
					{
						throw new Exception("There should be exactly one product for the given EggProductionSystem and ProductType.");
					}

					var hatcheryLotType = await _lotTypeService.FindByIdAsync(LotType.RawEggId) ?? throw new Exception("Hatchery Lot Type not found.");

					var product = products.First();
					// A new lot object is built on every call with today's lay date. The match
					// below therefore compares lay date, production system and producer code
					// instead of lot identity, so calls made on the same day reuse one allocation
					// per size.
					var rawEggLot = LotUtil.CreateHatcheryLot(
						hatcheryLotType: hatcheryLotType,
						nextSerie: productionBatchDocument.Series!,
						product: product,
						layDate: DateTime.Today,
						eggProductionSystem: productionRunSupply.EggProductionSystem!,
						producerSiteCode: productionRunSupply.EggProducerSite!.Code!
						);

					var documentLine = GetOrCreateEggInputComponentLine(productionBatchDocument, product, baseUnitUom);

					foreach (var eggSize in eggSizes)
					{
						// Key for an accumulator allocation: lot attributes, product, pavilion as
						// origin, batch, egg size and output lot.
						var allocationModel = documentLine.DocumentLineAllocations.FirstOrDefault(dla =>
							dla.Lot is not null &&
							dla.Lot.LayDate == rawEggLot.LayDate &&
							dla.Lot.EggProductionSystemId == rawEggLot.EggProductionSystem!.Id &&
							dla.Lot.EggProducerCode == rawEggLot.EggProducerCode &&
							dla.ProductId == product.Id &&
							dla.OriginLocationId == productionRunSupply.Pavillion!.Id &&
							dla.ProductionBatch!.Id == currentProductionBatch.Id &&
							dla.EggSizeId == eggSize.Id &&
							dla.OutputLotId == productionLot.Id
						);

						if (allocationModel is null)
						{
							// New allocations start at zero in base units, and the increment below
							// sets their quantity.
							var documentLineAllocation = new DocumentLineAllocation
							{
								DocumentId = productionBatchDocument.Id!.Value,
								DocumentLineId = documentLine.Id,
								Product = product,
								ProductId = product.Id,
								UOMId = UOM.BaseUnitId,
								UOM = baseUnitUom,
								UOMToMainNumerator = 1,
								UOMToMainDenominator = product.UOM.Factor,
								Quantity = 0,
								Lot = rawEggLot,
								LotId = rawEggLot?.Id,
								OriginLocation = productionRunSupply.Pavillion,
								DestinationLocation = productionLocation,
								ProductionBatch = currentProductionBatch.GetEntity(),
								EggSize = eggSize,
								OutputLot = productionLot,
								OutputLotId = productionLot.Id,
							};

							Console.WriteLine("GetOrCreateEggInputComponentLine");
							Console.WriteLine("UOM: " + documentLineAllocation.UOM.Name);

							allocationModel = new DocumentLineAllocationModel(documentLineAllocation);

							documentLine.DocumentLineAllocations.Add(allocationModel);
						}

						// The per-allocation share is componentQuantity / rawEggDiv / number of
						// egg sizes; e.g. 360 eggs, one stock replenishment plus one accumulator
						// supply (rawEggDiv 2) and 3 sizes gives 60 per allocation.
						allocationModel.Quantity += componentQuantity / rawEggDiv / eggSizes.Count();

						documentLine.RecalculateQuantity();
					}
				}
			}
		}

		foreach (var replenishment in rawEggReplenishments)
		{
			// Throws when a raw egg replenishment has no lines; otherwise only the first line's
			// stock level is used as the source.
			if (replenishment.Lines.Count == 0)
			{
				throw new Exception("Sem abastecimento");
			}

			var replenishmentLine = replenishment.Lines.First();

			var stockLevel = replenishmentLine.StockLevel;

			var documentLine = GetOrCreateEggInputComponentLine(productionBatchDocument, stockLevel.Product, baseUnitUom);

			foreach (var eggSize in eggSizes)
			{
				// For stock, the key uses the real lot identity plus handling unit and location,
				// so different pallets of one lot get separate allocations.
				var allocationModel = documentLine.DocumentLineAllocations.FirstOrDefault(dla =>
					dla.Lot is not null &&
					dla.Lot.Id == stockLevel.Lot.Id &&
					dla.ProductId == stockLevel.Product.Id &&
					dla.OriginHandlingUnitId == stockLevel.HandlingUnit?.Id &&
					dla.OriginLocationId == stockLevel.Location.Id &&
					dla.ProductionBatch!.Id == currentProductionBatch.Id &&
					dla.EggSizeId == eggSize.Id &&
					dla.OutputLotId == productionLot.Id
				);

				if (allocationModel is null)
				{
					var documentLineAllocation = new DocumentLineAllocation
					{
						DocumentId = productionBatchDocument.Id!.Value,
						DocumentLineId = documentLine.Id,
						Product = stockLevel.Product,
						ProductId = stockLevel.Product.Id,
						UOMId = UOM.BaseUnitId,
						UOM = baseUnitUom,
						UOMToMainNumerator = 1,
						UOMToMainDenominator = stockLevel.Product.UOM.Factor,
						Quantity = 0,
						Lot = stockLevel.Lot,
						LotId = stockLevel.Lot?.Id,
						OriginHandlingUnit = stockLevel.HandlingUnit,
						OriginLocation = stockLevel.Location,
						DestinationLocation = productionLocation,
						ProductionBatch = currentProductionBatch.GetEntity(),
						EggSize = eggSize,
						OutputLot = productionLot,
						OutputLotId = productionLot.Id
					};

					allocationModel = new DocumentLineAllocationModel(documentLineAllocation);

					documentLine.DocumentLineAllocations.Add(allocationModel);
				}

				// Same split as for accumulator supplies.
				allocationModel.Quantity += componentQuantity / rawEggDiv / eggSizes.Count();

				documentLine.RecalculateQuantity();
			}
		}
	}

	/// <summary>
	/// Books packing material lines of the BOM; lines of any other product type are skipped. The
	/// line's planned quantity is BOM quantity × packagingQuantity × planned quantity, and each
	/// call adds BOM quantity × packagingQuantity. For example, BOM 2, packaging 6 and planned 100
	/// give a line of 1200, with 12 added per call.
	/// </summary>
	private static void AllocateBomPackingMaterials(
		ProductionRunProductModel productionRunProduct,
		DocumentModel productionBatchDocument,
		ProductionBatchModel currentProductionBatch,
		IEnumerable<ProductionReplenishmentModel> replenishments,
		Location productionLocation,
		decimal packagingQuantity,
		Lot productionLot)
	{
		// A missing or empty BOM means there is nothing to book.
		if (productionRunProduct.BOM?.Lines is null || productionRunProduct.BOM.Lines.Count == 0)
		{
			return;
		}

		foreach (var bomLine in productionRunProduct.BOM.Lines)
		{
			var product = bomLine.Product;
			if (product.ProductType.Code != "packingmaterial") continue;

			var allocationQuantity = bomLine.ProductQuantity * packagingQuantity * productionBatchDocument.QuantityPlanned;

			var componentLine = DocumentUtil.GetOrCreateComponentLine(productionBatchDocument, product, allocationQuantity);

			// Takes the first replenishment for the same product. Without one, the allocation has
			// no lot or handling unit and draws from the document's origin location.
			var replenishment = replenishments.FirstOrDefault(r => r.Product.Id == product.Id);
			var stockLevel = replenishment?.Lines.FirstOrDefault()?.StockLevel;
			HandlingUnit? originHandlingUnit = null;
			Lot? lot = null;
			if (stockLevel is not null)
			{
				originHandlingUnit = stockLevel.HandlingUnit;
				lot = stockLevel.Lot;
			}

			var allocation = GetOrCreateComponentAllocation(componentLine, product, productionBatchDocument, currentProductionBatch, productionLocation, originHandlingUnit, lot, productionLot);

			allocation.Quantity += bomLine.ProductQuantity * packagingQuantity;

			componentLine.RecalculateQuantity();
		}
	}

	/// <summary>
	/// Books packing material lines of the product packaging. Each call adds one packaging line
	/// quantity, so with quantity 1 and planned 100 the line plans 100 and grows by 1 per call.
	/// </summary>
	private static void AllocatePackagingMaterials(
		ProductionRunProductModel productionRunProduct,
		DocumentModel productionBatchDocument,
		ProductionBatchModel currentProductionBatch,
		IEnumerable<ProductionReplenishmentModel> replenishments,
		Location productionLocation,
		Lot productionLot)
	{
		// Missing packaging or an empty packaging line list leaves the document unchanged.
		var productPackaging = productionRunProduct.ProductPackaging;
		if (productPackaging?.ProductPackagingLines is null || productPackaging.ProductPackagingLines.Count == 0)
		{
			return;
		}

		foreach (var productPackagingLine in productPackaging.ProductPackagingLines)
		{
			var product = productPackagingLine.Product;
			if (product.ProductType.Code != "packingmaterial") continue;

			// The planned line quantity is packaging quantity times planned quantity, and each
			// call below books the packaging quantity.
			var allocationQuantity = productPackagingLine.Quantity * productionBatchDocument.QuantityPlanned;

			var componentLine = DocumentUtil.GetOrCreateComponentLine(productionBatchDocument, product, allocationQuantity);

			// Same source choice as for BOM materials: the first replenishment's first stock
			// level, if there is one.
			var replenishment = replenishments.FirstOrDefault(r => r.Product.Id == product.Id);
			var stockLevel = replenishment?.Lines.FirstOrDefault()?.StockLevel;
			HandlingUnit? originHandlingUnit = null;
			Lot? lot = null;
			if (stockLevel is not null)
			{
				originHandlingUnit = stockLevel.HandlingUnit;
				lot = stockLevel.Lot;
			}

			var allocation = GetOrCreateComponentAllocation(componentLine, product, productionBatchDocument, currentProductionBatch, productionLocation, originHandlingUnit, lot, productionLot);

			// The packaging line quantity is booked per finished unit.
			allocation.Quantity += productPackagingLine.Quantity;

			componentLine.RecalculateQuantity();
		}
	}

	/// <summary>
	/// Finds or creates a packing material allocation keyed on handling unit, lot, output lot,
	/// product and batch. Location is not part of the key. Nulls compare equal, so every no-stock
	/// call for a product shares one allocation.
	/// </summary>
	private static DocumentLineAllocationModel GetOrCreateComponentAllocation(
		DocumentLineModel componentLine,
		Product product,
		DocumentModel productionBatchDocument,
		ProductionBatchModel currentProductionBatch,
		Location productionLocation,
		HandlingUnit? originHandlingUnit,
		Lot? lot,
		Lot outputLot
		)
	{
		var allocationModel = componentLine.DocumentLineAllocations.FirstOrDefault(dla =>
			dla.OriginHandlingUnitId == originHandlingUnit?.Id &&
			dla.LotId == lot?.Id &&
			dla.OutputLotId == outputLot.Id &&
			dla.ProductId == product.Id &&
			dla.ProductionBatch!.Id == currentProductionBatch.Id
		);

		if (allocationModel is null)
		{
			// Origin comes from the document, not from the stock level; only the handling unit's
			// id is stored.
			var documentLineAllocation = new DocumentLineAllocation
			{
				DocumentId = productionBatchDocument.Id!.Value,
				DocumentLineId = componentLine.Id,
				Product = product,
				ProductId = product.Id,
				Quantity = 0,
				OriginHandlingUnitId = originHandlingUnit?.Id,
				Lot = lot,
				LotId = lot?.Id,
				OutputLot = outputLot,
				OutputLotId = outputLot.Id,
				OriginLocation = productionBatchDocument.OriginLocation,
				DestinationLocation = productionLocation,
				ProductionBatch = currentProductionBatch.GetEntity()
			};

			allocationModel = new DocumentLineAllocationModel(documentLineAllocation);
			// The product's UOM must be among the allocation's options, or First throws; selecting
			// it sets the allocation's unit.
			var uomOption = allocationModel.UomOptions.First(u => u.Uom.Id == product.UOM.Id);
			allocationModel.SelectedUomOption = uomOption;

			componentLine.DocumentLineAllocations.Add(allocationModel);
		}

		return allocationModel;
	}

	/// <summary>
	/// Books one more finished unit on the batch and returns the lot of the finished product
	/// allocation.
	/// </summary>
	private async Task<Lot> AllocateFinishedProduct(
		ProductionRunProductModel productionRunProduct,
		DocumentModel document,
		ProductionBatchModel productionBatch,
		UOM baseUnitUom,
		Location productionLocation
		)
	{
		// Refuses to book output on a batch that the shared batch check does not consider
		// complete.
		if (!ProductionBatchUtil.IsComplete(productionBatch.GetEntity()))
		{
			throw new Exception("Lote de produção Inválido");
		}

		// The finished product line is looked up or created from the product together with its BOM
		// and packaging.
		var finishedProductLine = DocumentUtil.GetOrCreateFinishedProductLine(
			document: document,
			product: productionRunProduct.Product,
			productBom: productionRunProduct.BOM,
			productPackaging: productionRunProduct.ProductPackaging);

		var finishedProductAllocation = await GetOrCreateFinishedProductAllocation(
			document: document,
			finishedProductLine: finishedProductLine,
			product: productionRunProduct.Product,
			bom: productionRunProduct.BOM,
			productPackaging: productionRunProduct.ProductPackaging,
			productionBatch: productionBatch,
			productionLocation: productionLocation);

		// Each call produces exactly one finished unit; component quantities are booked per unit
		// by the other methods.
		finishedProductAllocation.Quantity += 1;
		finishedProductLine.RecalculateQuantity();

		return finishedProductAllocation.Lot;
	}
}
