/*
 * An exception that carries only a message string, with no inner exception.
 */
namespace BrateTix.Model;

public sealed class PatchException : Exception
{
    public PatchException(string message) : base(message) { }
}
