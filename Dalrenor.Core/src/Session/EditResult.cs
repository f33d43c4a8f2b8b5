namespace Dalrenor.Core.Session;

/// <summary>
/// Mutation result: either success, or failure with an error message.
/// Public mutators return this instead of throwing so callers can map the
/// error strings themselves.
/// </summary>
public readonly record struct EditResult(bool Ok, string? Error = null)
{
    /// <summary>
    /// Success never carries an error message; only Fail sets one.
    /// </summary>
    public static EditResult Success() => new(true);
    public static EditResult Fail(string error) => new(false, error);
}
