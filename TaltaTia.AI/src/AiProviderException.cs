/*
 * Exception type used to report AI runtime and endpoint configuration failures.
 */
namespace TaltaTia.AI;

/// <summary>Raised when the AI runtime cannot be reached or returns an error.</summary>
public sealed class AiProviderException : Exception
{
    public AiProviderException(string message, Exception? inner = null) : base(message, inner) { }
}
