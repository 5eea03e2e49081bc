/*
 * A product such as a raw egg or a packing material, classified by the seeded product types. It
 * carries its main unit, the egg attributes that set it apart (production system, grade, defect,
 * sizes) and its packagings; IsActive starts as true.
 */
namespace Shared.Common.Entities;

public class Product : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
    public bool IsActive { get; set; } = true;
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
    public Guid? ProductTypeId { get; set; }
    public ProductType? ProductType { get; set; }
    public Guid? EggProductionSystemId { get; set; }
    public EggProductionSystem? EggProductionSystem { get; set; }
    public Guid? EggGradeId { get; set; }
    public EggGrade? EggGrade { get; set; }
    public Guid? EggDefectId { get; set; }
    public EggDefect? EggDefect { get; set; }
    public List<ProductEggSizeMapping> ProductEggSizeMappings { get; set; } = new();
    public List<ProductPackaging> ProductPackagings { get; set; } = new();
}
