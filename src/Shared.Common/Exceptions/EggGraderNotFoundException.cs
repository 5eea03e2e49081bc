/*
 * Thrown when an egg grader is not found; the parameterless form uses a default message.
 */
namespace Shared.Common.Exceptions;

public class EggGraderNotFoundException : Exception
{
    public EggGraderNotFoundException() : base("Egg Grader not found.")
    {
    }

    public EggGraderNotFoundException(string message) : base(message)
    {
    }
}
