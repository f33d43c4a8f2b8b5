/*
 * An immutable positional record with value equality, though Matches is compared by list
 * reference, not element by element.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Dalrenor.Media.Search;

/// <summary>
/// Notes defaults to null, so callers may omit it.
/// </summary>
public sealed record VisualSimilarityResult(
    string Backend,
    string? ModelId,
    string DetectorVersion,
    bool FromCache,
    IReadOnlyList<VisualSimilarityMatch> Matches,
    int SampledFrames,
    int PrefilteredCandidates,
    int EmbeddedFrames,
    long ElapsedMs,
    string? Notes = null);
