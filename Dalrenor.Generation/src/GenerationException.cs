/*
 * A generation failure that carries an optional HTTP status and a server error code; it derives
 * from InvalidOperationException.
 */
namespace Dalrenor.Generation
{
    /// <summary>Generation-specific contract failure.</summary>
    public sealed class GenerationException(
        string message,
        int? statusCode = null,
        string? errorCode = null) : InvalidOperationException(message)
    {
        public int? StatusCode { get; } = statusCode;
        public string? Code { get; } = errorCode;
    }
}
