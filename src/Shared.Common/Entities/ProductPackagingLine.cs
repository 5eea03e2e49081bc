/*
 * One packing material, and its quantity, used by a product packaging.
 */
namespace Shared.Common.Entities;

public class ProductPackagingLine : BaseEntity
{
    public Guid? ProductPackagingId { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public decimal Quantity { get; set; }
}
