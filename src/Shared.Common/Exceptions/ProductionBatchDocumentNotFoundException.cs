/*
 * Thrown when a production batch's document is not found; the parameterless form uses a default
 * message.
 */
namespace Shared.Common.Exceptions;

public class ProductionBatchDocumentNotFoundException : Exception
{
    public ProductionBatchDocumentNotFoundException() : base("Production Batch Document not found.")
    {
    }

    public ProductionBatchDocumentNotFoundException(string message) : base(message)
    {
    }
}
