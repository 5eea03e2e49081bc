/*
 * Optional criteria for IProductService.GetAllAsync: an active flag and lists of product type,
 * production system, grade and defect ids.
 */
namespace Shared.Common.Filters;

public class ProductFilter
{
    public bool? IsActive { get; set; }
    public List<Guid>? ProductTypeIds { get; set; }
    public List<Guid>? EggProductionSystemIds { get; set; }
    public List<Guid>? EggGradeIds { get; set; }
    public List<Guid>? EggDefectIds { get; set; }
}
