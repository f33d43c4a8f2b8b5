/*
 * Indexes the requested media by sampling frames from each visual asset on disk, turning each
 * frame into a colour signature and, when the embedder reads pixels, an embedding vector. A
 * per-scope cache keyed by media reference and guarded by a file fingerprint lets unchanged assets
 * skip resampling. Entries that are stale or belong to assets no longer requested are dropped, and
 * the cache is saved only when something changed. The parsed query kind then picks one of three
 * scorers: colour/tone matching, text-to-image similarity, or similarity to a reference asset. All
 * three share one sorting and limiting step. A one-slot gate runs searches one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Search;

/// <summary>
/// Local visual search over imported media.
/// </summary>
public sealed class VisualSearchService : IVisualSearchService
{
    /// <summary>
    /// Used when the request asks for zero or fewer frames; any count, default or requested, is
    /// then clamped to 1..MaxSampleFrameCount.
    /// </summary>
    private const int DefaultSampleFrameCount = 5;
    private const int MaxSampleFrameCount = 12;

    // Score cutoffs differ by brain. Heuristic distances run noisy, so the floor only cuts obvious junk;
    // the relative cutoff is what ranks. ONNX cosines are much cleaner, so the floor is a hard quality gate
    // and the relative cutoff keeps only the clear winners.
    private const float HeuristicRelativeCutoff = 0.55f;
    private const float HeuristicMinScore = 0.08f;
    private const float OnnxRelativeCutoff = 0.85f;
    private const float OnnxMinScore = 0.05f;

    private readonly IFrameSource _frameSource;
    private readonly VisualSearchCache _cache;
    private readonly ISemanticVisualEmbedder _embedder;
    /// <summary>
    /// One permit, so only one search at a time runs the load, modify and save cycle on the cache,
    /// and two calls cannot interleave their edits.
    /// </summary>
    private readonly SemaphoreSlim _searchGate = new(1, 1);

    public VisualSearchService(IFrameSource frameSource, VisualSearchCache? cache = null, ISemanticVisualEmbedder? semanticEmbedder = null)
    {
        _frameSource = frameSource ?? throw new ArgumentNullException(nameof(frameSource));
        // With no cache supplied, the service builds its own instance instead of running uncached.
        _cache = cache ?? new VisualSearchCache(null);
        // Model when SigLIP2 ONNX is installed; otherwise the heuristic concepts (no download).
        _embedder = semanticEmbedder ?? SearchIndexConfig.CreateDefault();
    }

    public async Task<VisualSearchResponse> SearchAsync(VisualSearchRequest request, CancellationToken cancellationToken = default)
    {
        // The wait sits outside the try, so a search cancelled while queued throws without
        // reaching the finally and never releases a permit it did not take.
        await _searchGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await SearchCoreAsync(request, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _searchGate.Release();
        }
    }

    private async Task<VisualSearchResponse> SearchCoreAsync(VisualSearchRequest request, CancellationToken cancellationToken)
    {
        // Validation runs after the gate is taken, so a bad request still waits its turn before
        // throwing.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Assets);
        cancellationToken.ThrowIfCancellationRequested();

        // A parse failure returns before the cache is touched, so none of the counters are filled
        // in.
        if (!VisualSearchQueryParser.TryParse(request.Query, out var query, out var message))
        {
            return new VisualSearchResponse
            {
                Status = "unsupported_query",
                Message = message ?? "Unsupported visual query.",
                QueryKind = "unsupported"
            };
        }

        // The model id is stamped onto the loaded index so that a later save records which
        // embedder produced its vectors.
        var cacheIndex = _cache.Load(request.CacheScope, _embedder.ModelId);
        // What we consume is decided by _embedder.EncodesPixels below; ModelId is how we keep
        // the two interpretations of pixel vectors from mixing in the persisted cache.
        cacheIndex.ModelId = _embedder.ModelId;
        var indexed = new Dictionary<string, IndexedAsset>(StringComparer.Ordinal);
        // Holds every requested ref, whether or not the asset ends up indexed; only cache keys
        // outside this set are pruned after the loop.
        var activeMediaRefs = new HashSet<string>(request.Assets.Select(asset => asset.MediaRef), StringComparer.Ordinal);
        var indexedAssets = 0;
        var cachedAssets = 0;
        var invalidatedAssets = 0;
        var skippedOffline = 0;
        var skippedNonVisual = 0;
        var skippedUnreadable = 0;
        // Set only when an entry is really added, replaced or removed, so an unchanged index is
        // not rewritten.
        var cacheChanged = false;

        foreach (var asset in request.Assets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!asset.IsVisual)
            {
                skippedNonVisual++;
                continue;
            }

            // A missing file counts as offline and drops its cache entry; Remove returns false
            // when there was none, leaving cacheChanged untouched.
            if (string.IsNullOrWhiteSpace(asset.SourcePath) || !File.Exists(asset.SourcePath))
            {
                skippedOffline++;
                cacheChanged |= cacheIndex.Entries.Remove(asset.MediaRef);
                continue;
            }

            VisualSourceFingerprint fingerprint;
            try
            {
                // The file can vanish between the Exists check and this read, so
                // FileNotFoundException is handled as offline too. It is caught before
                // IOException, which it derives from.
                fingerprint = VisualSourceFingerprint.FromFile(asset.SourcePath);
            }
            catch (FileNotFoundException)
            {
                skippedOffline++;
                cacheChanged |= cacheIndex.Entries.Remove(asset.MediaRef);
                continue;
            }
            catch (IOException)
            {
                // Unlike the offline cases, an unreadable file keeps its cached entry, so a
                // temporarily locked file is not wiped from the index.
                skippedUnreadable++;
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                skippedUnreadable++;
                continue;
            }
            catch (ArgumentException)
            {
                skippedUnreadable++;
                continue;
            }

            // An entry is reused only if its fingerprint matches the file now on disk, it has at
            // least one frame, and every frame has a signature. In pixel mode every frame must
            // also carry a non-empty embedding.
            if (cacheIndex.Entries.TryGetValue(asset.MediaRef, out var cached) &&
                cached is not null &&
                cached.Fingerprint is not null &&
                cached.Fingerprint.Matches(fingerprint) &&
                cached.Frames is { Count: > 0 } &&
                cached.Frames.All(frame => frame.Signature is not null) &&
                (!_embedder.EncodesPixels || cached.Frames.All(frame => frame.Embedding is { Length: > 0 })))
            {
                // A stale cache written by the other brain (e.g. onnx:siglip2-vit-base-patch16-256 ↔
                // heuristic-concepts) must fall through to re-sample — otherwise semantic search keeps
                // hitting "model_not_installed" after the user installs the model.
                indexed[asset.MediaRef] = new IndexedAsset(asset, cached);
                cachedAssets++;
                continue;
            }

            // The entry existed but failed a check. It is removed before resampling, so a failed
            // resample cannot leave the stale entry to be saved.
            if (cached is not null)
            {
                invalidatedAssets++;
                cacheIndex.Entries.Remove(asset.MediaRef);
                cacheChanged = true;
            }

            try
            {
                // Results are built up in the loop until the end; if sampling throws, the asset is
                // only counted as skipped.
                var frames = await SampleAsync(asset, request.FramesPerAsset, cancellationToken).ConfigureAwait(false);
                if (frames.Count == 0)
                {
                    skippedUnreadable++;
                    continue;
                }

                var entry = new VisualMediaIndexEntry
                {
                    MediaRef = asset.MediaRef,
                    Fingerprint = fingerprint,
                    Frames = frames
                };
                cacheIndex.Entries[asset.MediaRef] = entry;
                indexed[asset.MediaRef] = new IndexedAsset(asset, entry);
                indexedAssets++;
                cacheChanged = true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown, so Save is never reached and this call's cache edits
                // are discarded.
                throw;
            }
            catch (FileNotFoundException)
            {
                // FileNotFoundException must stay above the IOException catch, or it would be
                // counted as unreadable.
                skippedOffline++;
            }
            catch (IOException)
            {
                skippedUnreadable++;
            }
            catch (InvalidOperationException)
            {
                skippedUnreadable++;
            }
            catch (NotSupportedException)
            {
                skippedUnreadable++;
            }
            catch (ArgumentException)
            {
                skippedUnreadable++;
            }
        }

        // ToList takes a snapshot of the keys first, because removing from a Dictionary while
        // enumerating it throws.
        foreach (var removed in cacheIndex.Entries.Keys.Where(key => !activeMediaRefs.Contains(key)).ToList())
        {
            cacheIndex.Entries.Remove(removed);
            cacheChanged = true;
        }

        // Stays true when nothing changed. An IO or access failure on save only clears the flag
        // and the search still answers; any other exception propagates.
        var cachePersisted = true;
        if (cacheChanged)
        {
            try
            {
                _cache.Save(request.CacheScope, cacheIndex);
            }
            catch (IOException)
            {
                cachePersisted = false;
            }
            catch (UnauthorizedAccessException)
            {
                cachePersisted = false;
            }
        }

        var counters = new SearchCounters(
            indexedAssets,
            cachedAssets,
            invalidatedAssets,
            skippedOffline,
            skippedNonVisual,
            skippedUnreadable,
            cachePersisted);

        // Any kind other than Similar or Semantic falls through to the colour/luminance/contrast
        // scorer.
        return query.Kind switch
        {
            VisualQueryKind.Similar => SearchSimilar(query, request, indexed, counters),
            VisualQueryKind.Semantic => SearchSemantic(query, request, indexed, counters),
            _ => SearchVisual(query, request, indexed, counters)
        };
    }

    private async Task<List<VisualIndexedFrame>> SampleAsync(VisualSearchAsset asset, int requestedSampleFrameCount, CancellationToken cancellationToken)
    {
        var path = asset.SourcePath!;
        // Example: 0 becomes 5, 30 becomes 12, and 3 stays 3.
        var sampleFrameCount = Math.Clamp(
            requestedSampleFrameCount <= 0 ? DefaultSampleFrameCount : requestedSampleFrameCount,
            1,
            MaxSampleFrameCount);
        var timestamps = GetSampleTimestamps(asset, sampleFrameCount);
        var frames = new List<VisualIndexedFrame>(timestamps.Count);
        foreach (var timestamp in timestamps)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each frame is disposed at the end of its own iteration, after the signature and
            // embedding have been taken from it.
            using var frame = await _frameSource.GetFrameAsync(path, timestamp, cancellationToken).ConfigureAwait(false);
            var signature = VisualSignature.FromFrame(frame);
            float[]? embedding = null;
            if (_embedder.EncodesPixels)
            {
                embedding = _embedder.EncodeFrame(frame);
            }
            frames.Add(new VisualIndexedFrame
            {
                TimestampSeconds = timestamp,
                Signature = signature,
                Embedding = embedding
            });
        }

        return frames;
    }

    private static IReadOnlyList<double> GetSampleTimestamps(VisualSearchAsset asset, int sampleFrameCount)
    {
        // Images, and clips with no positive duration, are sampled once at time 0 whatever frame
        // count was asked for.
        if (asset.Type == ClipType.image || asset.DurationSeconds <= 0)
        {
            return [0];
        }

        var duration = Math.Max(0, asset.DurationSeconds);
        var timestamps = new double[sampleFrameCount];
        for (var i = 0; i < sampleFrameCount; i++)
        {
            // Frames sit at the midpoints of equal slices. For example, a 10-second clip with 5
            // samples gives 1, 3, 5, 7 and 9 seconds, so the first and last instants are never
            // used.
            timestamps[i] = duration * (i + 0.5) / sampleFrameCount;
        }
        return timestamps;
    }

    /// <summary>
    /// Every frame of every matching asset becomes a hit with no score floor; MakeResponse alone
    /// sorts the hits and cuts them to the limit.
    /// </summary>
    private VisualSearchResponse SearchVisual(
        VisualSearchQuery query,
        VisualSearchRequest request,
        IReadOnlyDictionary<string, IndexedAsset> indexed,
        SearchCounters counters)
    {
        var hits = new List<VisualSearchHit>();
        foreach (var item in indexed.Values)
        {
            if (!MatchesMediaFilter(item.Asset, request.MediaRef))
            {
                continue;
            }

            foreach (var frame in item.Entry.Frames)
            {
                var distance = QueryDistance(frame.Signature, query);
                hits.Add(new VisualSearchHit(
                    item.Asset.MediaRef,
                    item.Asset.Name,
                    frame.TimestampSeconds,
                    Score(distance),
                    frame.Signature.MeanColorHex));
            }
        }

        return MakeResponse(hits, request.Limit, "visual", counters, "No locally indexable visual media matched the query.");
    }

    private VisualSearchResponse SearchSemantic(
        VisualSearchQuery query,
        VisualSearchRequest request,
        IReadOnlyDictionary<string, IndexedAsset> indexed,
        SearchCounters counters)
    {
        // When the embedder is not ready, the response carries the counters from the indexing pass
        // but no results and no scoring.
        if (_embedder.Status != SemanticEmbedderStatus.Ready)
        {
            return new VisualSearchResponse
            {
                Status = "model_not_installed",
                Message = _embedder.Message ?? "Semantic visual search needs an embedding model.",
                QueryKind = "semantic",
                IndexStatus = "modelNotInstalled",
                IndexMode = "unavailable",
                EmbedderModelId = _embedder.ModelId,
                IndexedAssets = counters.IndexedAssets,
                CachedAssets = counters.CachedAssets,
                InvalidatedAssets = counters.InvalidatedAssets,
                SkippedOffline = counters.SkippedOffline,
                SkippedNonVisual = counters.SkippedNonVisual,
                SkippedUnreadable = counters.SkippedUnreadable,
                CachePersisted = counters.CachePersisted
            };
        }

        // SigLIP2 embeds pixels with text in cosine-comparable space (different noise floor and tighter
        // winners than the heuristic's), so each brain gets its own score cutoffs.
        var encodesPixels = _embedder.EncodesPixels;
        var minScore = encodesPixels ? OnnxMinScore : HeuristicMinScore;
        var relativeCutoff = encodesPixels ? OnnxRelativeCutoff : HeuristicRelativeCutoff;

        // A missing text query is encoded as an empty string rather than rejected here.
        var queryVector = _embedder.EncodeText(query.TextQuery ?? "");
        if (queryVector is null)
        {
            return MakeResponse(Array.Empty<VisualSearchHit>(), request.Limit, "semantic", counters,
                "Could not embed the query text — try a color word, scene cue, or similar:<mediaRef>.",
                status: "unsupported_query");
        }

        var hits = new List<VisualSearchHit>();
        foreach (var item in indexed.Values)
        {
            if (!MatchesMediaFilter(item.Asset, request.MediaRef))
            {
                continue;
            }

            foreach (var frame in item.Entry.Frames)
            {
                // In pixel mode the cached embedding is used. Otherwise a vector is derived from
                // the signature on every search, and frames with no vector are skipped.
                var imageVector = encodesPixels ? frame.Embedding : _embedder.EncodeSignature(frame.Signature);
                if (imageVector is null)
                {
                    continue;
                }
                var score = SemanticConceptEmbedder.Cosine(queryVector, imageVector);
                // Hits below the absolute floor are dropped before the relative cutoff, so they
                // cannot count toward the best score.
                if (score < minScore)
                {
                    continue;
                }
                hits.Add(new VisualSearchHit(
                    item.Asset.MediaRef,
                    item.Asset.Name,
                    frame.TimestampSeconds,
                    score,
                    frame.Signature.MeanColorHex));
            }
        }

        // Relative cutoff: weak matches cluster just above the floor, so keep only hits within a
        // fraction of the best score for this query.
        if (hits.Count > 0)
        {
            var best = hits.Max(h => h.Score);
            // Example: with ONNX and a best score of 0.30, hits below 0.255 are dropped; with the
            // heuristic and a best of 0.40, the floor is 0.22.
            var floor = best * relativeCutoff;
            hits = hits.Where(h => h.Score >= floor).ToList();
        }

        var response = MakeResponse(hits, request.Limit, "semantic", counters,
            "No locally indexable visual media matched the Moments query.");
        // Only an ok response gets the model-specific message; a no_results response keeps the
        // no-match text.
        if (response.Status == "ok")
        {
            response.Message = encodesPixels
                ? $"Moments search via {_embedder.ModelId} (on-device)."
                : $"Moments search via {_embedder.ModelId} (on-device; SigLIP2 ONNX not installed).";
        }

        return response;
    }

    private VisualSearchResponse SearchSimilar(
        VisualSearchQuery query,
        VisualSearchRequest request,
        IReadOnlyDictionary<string, IndexedAsset> indexed,
        SearchCounters counters)
    {
        var referenceRef = query.ReferenceMediaRef!;
        // The reference must itself have been indexed in this call, meaning visual, present on
        // disk and readable, or the search reports reference_not_found.
        if (!indexed.TryGetValue(referenceRef, out var reference))
        {
            return MakeResponse(Array.Empty<VisualSearchHit>(), request.Limit, "similar", counters,
                $"No locally indexed visual media exists for similar:{referenceRef}.",
                status: "reference_not_found");
        }

        var hits = new List<VisualSearchHit>();
        foreach (var item in indexed.Values)
        {
            // The reference asset is left out so it never ranks as similar to itself.
            if (string.Equals(item.Asset.MediaRef, referenceRef, StringComparison.Ordinal) ||
                !MatchesMediaFilter(item.Asset, request.MediaRef))
            {
                continue;
            }

            foreach (var frame in item.Entry.Frames)
            {
                // Each frame is scored against its nearest reference frame, so a match with any
                // one sampled moment of the reference is enough.
                var distance = reference.Entry.Frames.Min(referenceFrame => frame.Signature.DistanceTo(referenceFrame.Signature));
                hits.Add(new VisualSearchHit(
                    item.Asset.MediaRef,
                    item.Asset.Name,
                    frame.TimestampSeconds,
                    Score(distance),
                    frame.Signature.MeanColorHex));
            }
        }

        return MakeResponse(hits, request.Limit, "similar", counters, "No other locally indexed visual media matched the similar-media query.");
    }

    private VisualSearchResponse MakeResponse(
        IReadOnlyList<VisualSearchHit> hits,
        int requestedLimit,
        string queryKind,
        SearchCounters counters,
        string noResultsMessage,
        string? status = null,
        string? indexStatus = null,
        string? modelId = null)
    {
        // Example: 0 becomes 20 and 500 becomes 100.
        var limit = Math.Clamp(requestedLimit <= 0 ? 20 : requestedLimit, 1, 100);
        // The media-ref and timestamp tie-breaks make the order the same from run to run when
        // scores tie.
        var sorted = hits
            .OrderByDescending(hit => hit.Score)
            .ThenBy(hit => hit.MediaRef, StringComparer.Ordinal)
            .ThenBy(hit => hit.TimestampSeconds)
            .Take(limit)
            .ToList();

        var indexMode = MapIndexMode(_embedder.Mode);
        return new VisualSearchResponse
        {
            Status = status ?? (sorted.Count > 0 ? "ok" : "no_results"),
            Message = sorted.Count > 0
                ? "Visual search ran locally with deterministic sampled-frame signatures."
                : noResultsMessage,
            QueryKind = queryKind,
            Results = sorted,
            IndexedAssets = counters.IndexedAssets,
            CachedAssets = counters.CachedAssets,
            InvalidatedAssets = counters.InvalidatedAssets,
            SkippedOffline = counters.SkippedOffline,
            SkippedNonVisual = counters.SkippedNonVisual,
            SkippedUnreadable = counters.SkippedUnreadable,
            CachePersisted = counters.CachePersisted,
            IndexMode = indexMode,
            IndexStatus = indexStatus ?? MapIndexStatus(_embedder.Mode),
            EmbedderModelId = modelId ?? _embedder.ModelId
        };
    }

    /// <summary>
    /// Matches MapIndexMode except for the text reported for modes other than Model and Fallback.
    /// </summary>
    private static string MapIndexStatus(SemanticSearchMode mode) => mode switch
    {
        SemanticSearchMode.Model => "model",
        SemanticSearchMode.Fallback => "fallback",
        _ => "modelNotInstalled"
    };

    private static string MapIndexMode(SemanticSearchMode mode) => mode switch
    {
        SemanticSearchMode.Model => "model",
        SemanticSearchMode.Fallback => "fallback",
        _ => "unavailable"
    };

    /// <summary>
    /// An immutable snapshot of the indexing tallies, passed to whichever scorer builds the
    /// response.
    /// </summary>
    private readonly record struct SearchCounters(
        int IndexedAssets,
        int CachedAssets,
        int InvalidatedAssets,
        int SkippedOffline,
        int SkippedNonVisual,
        int SkippedUnreadable,
        bool CachePersisted);

    private sealed record IndexedAsset(VisualSearchAsset Asset, VisualMediaIndexEntry Entry);

    /// <summary>
    /// Builds a weighted average over only the targets the query sets. Example: luminance target
    /// 0.5 against a mean of 0.8 gives total 0.21 and weight 0.7, so the distance is 0.3. A query
    /// with no targets gets distance 1.
    /// </summary>
    private static double QueryDistance(VisualSignature signature, VisualSearchQuery query)
    {
        var total = 0d;
        var weight = 0d;
        if (query.TargetColor is { } color)
        {
            // The two colour terms weigh 0.75 and 0.15, and their 0.9 sum is added to weight so
            // the colour part stays normalised.
            total += signature.ColorDistance(color) * 0.75;
            total += (1 - signature.DistributionPresence(color)) * 0.15;
            weight += 0.9;
        }

        if (query.TargetLuminance is { } luminance)
        {
            total += Math.Abs(signature.MeanLuminance - luminance) * 0.7;
            weight += 0.7;
        }

        if (query.TargetContrast is { } contrast)
        {
            total += Math.Abs(signature.LuminanceContrast - contrast) * 0.4;
            weight += 0.4;
        }

        return weight <= 0 ? 1 : Math.Clamp(total / weight, 0, 1);
    }

    /// <summary>
    /// A blank filter lets every asset through; otherwise the ref must match exactly, case
    /// included.
    /// </summary>
    private static bool MatchesMediaFilter(VisualSearchAsset asset, string? mediaRef)
        => string.IsNullOrWhiteSpace(mediaRef) || string.Equals(asset.MediaRef, mediaRef, StringComparison.Ordinal);

    /// <summary>
    /// Maps distance to a score in (0, 1]: 0 gives 1, 0.3 gives about 0.77, 1 gives 0.5, and
    /// negative distances are treated as 0.
    /// </summary>
    private static double Score(double distance) => 1 / (1 + Math.Max(0, distance));
}
