/*
 * Thrown when a production batch is not found; the parameterless form uses a default message.
 */
namespace Shared.Common.Exceptions;

public class ProductionBatchNotFoundException : Exception
{
    public ProductionBatchNotFoundException() : base("Production Batch not found.")
    {
    }

    public ProductionBatchNotFoundException(string message) : base(message)
    {
    }
}
