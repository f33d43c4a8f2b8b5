/*
 * Pairs a resolution Value string with its Label text.
 */
namespace Dalrenor.Generation;

public sealed record ResolutionChoice(string Value, string Label);
