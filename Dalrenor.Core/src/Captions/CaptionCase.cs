/*
 * Three caption case choices, auto, upper and lower, spelled in lowercase.
 */
namespace Dalrenor.Core.Captions;

public enum CaptionCase
{
    auto,
    upper,
    lower,
}
