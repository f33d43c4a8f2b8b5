namespace Dalrenor.Core.Project;

/// <summary>
/// The outcome of checking a proposed project name, with the normalized name and,
/// when the name is not valid, the error message.
/// </summary>
public sealed record ProjectNameValidation(
    bool IsValid,
    string NormalizedName,
    string? Error);
