/*
 * Include paths that load a product's unit, type, egg defect and packaging units.
 */
namespace Shared.Common.Util;

public static class ProductUtil
{
    public static readonly string[] MinimalIncludes = ["UOM", "ProductType", "EggDefect", "ProductPackagings.UOM"];
}
