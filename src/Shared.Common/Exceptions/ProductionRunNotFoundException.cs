/*
 * Thrown when a production run is not found; the parameterless form uses a default message.
 */
namespace Shared.Common.Exceptions;

public class ProductionRunNotFoundException : Exception
{
    public ProductionRunNotFoundException() : base("Production Run not found.")
    {
    }

    public ProductionRunNotFoundException(string message) : base(message)
    {
    }
}
