/*
 * Thrown when a production run product is not found; the parameterless form uses a default
 * message.
 */
namespace Shared.Common.Exceptions;

public class ProductionRunProductNotFoundException : Exception
{
    public ProductionRunProductNotFoundException() : base("Production Run Product not found.")
    {
    }

    public ProductionRunProductNotFoundException(string message) : base(message)
    {
    }
}
