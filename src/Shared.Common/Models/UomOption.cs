using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>
/// A unit a quantity of a product can be given in; one of it is
/// ToMainNumerator / ToMainDenominator of the product main unit.
/// </summary>
public record UomOption(UOM Uom, decimal ToMainNumerator, decimal ToMainDenominator)
{
    /// <summary>
    /// The product's unit, the base unit and the packaging units (the product's and the given
    /// packaging's).
    /// </summary>
    public static List<UomOption> For(Product? product, ProductPackaging? productPackaging)
    {
        List<UomOption> options = new();
        if (product?.UOM is UOM mainUom)
        {
            options.Add(new UomOption(mainUom, 1, 1));
            if (mainUom.Id != UOM.BaseUnitId)
            {
                options.Add(new UomOption(UOM.BaseUnit, 1, mainUom.Factor));
            }
        }

        foreach (ProductPackaging packaging in (product?.ProductPackagings ?? []).Append(productPackaging).OfType<ProductPackaging>())
        {
            if (packaging.UOM is UOM packagingUom && options.All(x => x.Uom.Id != packagingUom.Id))
            {
                options.Add(new UomOption(packagingUom, packaging.Quantity, 1));
            }
        }

        return options;
    }
}
