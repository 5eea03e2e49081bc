/*
 * One bill-of-materials line: a product and its quantity, keyed to its BOM.
 */
namespace Shared.Common.Entities;

public class BOMLine : BaseEntity
{
    public Guid? BOMId { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public decimal ProductQuantity { get; set; }
}
