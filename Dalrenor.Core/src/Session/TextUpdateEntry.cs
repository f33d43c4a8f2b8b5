/*
 * Pairs a clip id with the partial text change for that clip.
 */
namespace Dalrenor.Core.Session;

public sealed record TextUpdateEntry(string ClipId, TextPatch Patch);
