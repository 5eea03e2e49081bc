/*
 * Links a product to one egg size it covers.
 */
namespace Shared.Common.Entities;

public class ProductEggSizeMapping : BaseEntity
{
    public Guid? ProductId { get; set; }
    public Guid? EggSizeId { get; set; }
    public EggSize? EggSize { get; set; }
}
