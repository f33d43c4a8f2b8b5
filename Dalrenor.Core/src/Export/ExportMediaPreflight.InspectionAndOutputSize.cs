using Dalrenor.Core.IO;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Export;

public static partial class ExportMediaPreflight
{
    /// <summary>How many sequences may nest inside one another while the timeline is flattened. Nesting
    /// has no progress point, so a ring of sequences over the cap must stop rather than never end.</summary>
    public const int MaxSequenceNestingDepth = 8;

    /// <summary>
    /// The missing and suspect media that exporting <paramref name="timeline"/> would meet. Nothing is
    /// copied or replaced.
    /// <paramref name="range"/>, when given, keeps only the media the export reads, so an In-point trim
    /// that drops the one broken clip does not still stop the export.
    /// </summary>
    public static ExportMediaPreflightReport Inspect(
        Timeline timeline,
        MediaManifest manifest,
        MediaResolver resolver,
        Func<string, Timeline?>? timelineLookup = null,
        bool projectIsSaved = true,
        Func<string, bool>? fileExists = null,
        string? packageRoot = null,
        ExportRange? range = null)
        => Classify(
            Collect(timeline, manifest, timelineLookup, packageRoot, range),
            resolver,
            projectIsSaved,
            fileExists);

    /// <summary>
    /// Walks the timeline and everything it nests, offline, touching the disk only through
    /// <paramref name="timelineLookup"/>: one candidate per distinct media reference, in the order the
    /// timeline meets it.
    ///
    /// <paramref name="range"/> keeps only the media those frames play. A clip the range touches
    /// stays whole even where the range cuts it.
    ///
    /// Nesting maps the outer range through the carrier's source trim and speed onto the nested
    /// timeline's frames. Clips joined by a transition that the range overlaps are kept even when
    /// their body falls outside it.
    /// </summary>
    public static ExportMediaPlan Collect(Timeline timeline, MediaManifest manifest,
        Func<string, Timeline?>? timelineLookup = null, string? packageRoot = null,
        ExportRange? range = null)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        ArgumentNullException.ThrowIfNull(manifest);

        // Gives the nested frames that the touched part of the carrier plays, as an end-exclusive
        // range, or null when the carrier and the parent scope do not overlap. For example, with
        // equal rates, a carrier starting at 100 with trim 50 and speed 2, in scope 120..130,
        // reads source frames 90 to 108, so the nested scope is 90..109.
        ExportRange? NestedScopeForCarrier(Clip carrier, FrameRate parentRate, ExportRange parentScope, FrameRate nestedRate)
        {
            // Maps a parent frame to seconds into the carrier's source. The trim is in parent-rate
            // frames, and each parent frame past the clip start advances the source by Speed
            // frames.
            double SourceSeconds(int parentFrame) => parentRate.SecondsForFrames(
                carrier.TrimStartFrame + (parentFrame - carrier.StartFrame) * carrier.Speed);

            int touchedStart = Math.Max(parentScope.StartFrame, carrier.StartFrame);
            int touchedEnd = Math.Min(parentScope.EndFrame, carrier.EndFrame);
            if (touchedEnd <= touchedStart) return null;

            // Frames before the nested start are clamped to 0.
            int firstNested = Math.Max(0, (int)Math.Round(nestedRate.FramesForSeconds(
                SourceSeconds(touchedStart))));
            // EndFrame is exclusive, so the last touched parent frame is touchedEnd - 1.
            int lastNested = Math.Max(0, (int)Math.Round(nestedRate.FramesForSeconds(
                SourceSeconds(touchedEnd - 1))));
            // Min and Max keep the range ordered even if the mapping runs backwards, and the + 1
            // turns the last frame into an exclusive end.
            int scopeStart = Math.Min(firstNested, lastNested);
            int scopeEnd = Math.Max(firstNested, lastNested) + 1;
            return scopeEnd <= scopeStart ? null : new ExportRange(scopeStart, scopeEnd);
        }

        // A null entry stands for the whole timeline, so it covers every scope. A null candidate
        // is covered only by a null entry already seen.
        bool ScopeAlreadyCovered(List<ExportRange?> seen, ExportRange? candidate)
        {
            foreach (var alternate in seen)
            {
                if (alternate is null) return true; // whole timeline covers every possible scope
                if (candidate is { } scope && alternate.Value.StartFrame <= scope.StartFrame
                    && alternate.Value.EndFrame >= scope.EndFrame) return true;
            }
            return false;
        }

        var entriesById = new Dictionary<string, MediaManifestEntry>(StringComparer.Ordinal);
        foreach (var entry in manifest.Entries) entriesById.TryAdd(entry.Id, entry);
        var candidates = new List<ExportMediaCandidate>();
        var indexByReference = new Dictionary<string, int>(StringComparer.Ordinal);
        // A nested sequence may be reached more than once. A carrier that contributes a scope not yet
        // covered still needs visiting from the same nested timeline.
        var seenScopes = new Dictionary<(string TimelineId, int Level), List<ExportRange?>>();
        // The key includes the nesting level, so the same timeline reached at another depth is
        // walked again. This lets the depth cap count along each path.
        seenScopes[(timeline.Id, 0)] = new List<ExportRange?> { range };
        var work = new List<(Timeline Timeline, int Level, ExportRange? Range)> { (timeline, 0, range) };

        // The work list grows while it is walked, so its count is read again on every pass. This
        // is a breadth-first walk without recursion.
        for (int workIndex = 0; workIndex < work.Count; workIndex++)
        {
            var (current, level, scope) = work[workIndex];
            // These are the ids of enabled clips whose transition overlaps the scope. They are
            // kept even when their body lies outside it. This stays null when there is no scope,
            // since then every clip counts anyway.
            HashSet<string>? scopeTransitionClips = null;
            if (scope is { } scopeRange)
            {
                foreach (var resolved in current.ResolvedTransitions)
                    if (resolved.ClipA.Enabled && resolved.ClipB.Enabled
                        && scopeRange.Overlaps(resolved.StartFrame, resolved.EndFrame))
                    {
                        scopeTransitionClips ??= new HashSet<string>(StringComparer.Ordinal);
                        scopeTransitionClips.Add(resolved.ClipA.Id);
                        scopeTransitionClips.Add(resolved.ClipB.Id);
                    }
            }

            // Disabled clips and hidden tracks are skipped.
            foreach (var track in current.Tracks)
            {
                if (track.Hidden) continue;
                foreach (var clip in track.Clips)
                {
                    if (!clip.Enabled) continue;
                    if (scope is { } scopeBounds && !scopeBounds.Overlaps(clip.StartFrame, clip.EndFrame)
                        // A transition's handles are rendered even when the clip's whole body falls outside.
                        && (scopeTransitionClips is null || !scopeTransitionClips.Contains(clip.Id))) continue;
                    if (string.IsNullOrEmpty(clip.MediaRef)) continue;

                    // A clip counts when it gives picture, or sound on an unmuted video or audio track.
                    bool picture = track.Type != ClipType.audio
                        && clip.MediaType is not (ClipType.audio or ClipType.text);
                    // This reads as (video or audio) and not muted. A clip on a track of any other
                    // type gives no sound.
                    bool sound = track.Type is ClipType.video or ClipType.audio && !track.Muted;
                    if (!picture && !sound) continue;

                    if (clip.MediaType == ClipType.sequence
                        || clip.SourceClipType == ClipType.sequence)
                    {
                        // The nested sequence is looked up by its media reference. With no lookup
                        // every nested sequence reports as missing.
                        var nested = timelineLookup?.Invoke(clip.MediaRef);
                        if (nested is null)
                        {
                            AddCandidate(new ExportMediaCandidate(clip.MediaRef, clip.MediaRef, picture,
                                null, ExportMediaState.NestedSequenceMissing));
                            continue;
                        }
                        // Carriers past the cap are dropped without a candidate, so a ring of
                        // sequences ends here.
                        if (level + 1 > MaxSequenceNestingDepth) continue;

                        ExportRange? nestedScope = null;
                        if (scope is { } scopeNow)
                        {
                            nestedScope = NestedScopeForCarrier(clip, current.Rate, scopeNow, nested.Rate);
                            // A carrier kept only by a transition has no mapped scope. The null
                            // scope then makes the whole nested timeline get walked.
                            if (nestedScope is null && (scopeTransitionClips is null
                                || !scopeTransitionClips.Contains(clip.Id)))
                                continue;
                        }

                        // A nested timeline is queued again only for a scope that no earlier visit
                        // at this level covers. A null scope means the whole timeline and covers
                        // every later one.
                        var key = (nested.Id, level + 1);
                        if (!seenScopes.TryGetValue(key, out var scopes))
                        {
                            scopes = new List<ExportRange?> { nestedScope };
                            seenScopes[key] = scopes;
                            work.Add((nested, level + 1, nestedScope));
                        }
                        else if (!ScopeAlreadyCovered(scopes, nestedScope))
                        {
                            scopes.Add(nestedScope);
                            work.Add((nested, level + 1, nestedScope));
                        }
                        continue;
                    }

                    entriesById.TryGetValue(clip.MediaRef, out var entry);
                    // A missing or blank manifest name falls back to the reference. The first
                    // entry wins when ids repeat in the manifest.
                    var name = string.IsNullOrWhiteSpace(entry?.Name) ? clip.MediaRef : entry!.Name;
                    AddCandidate(new ExportMediaCandidate(clip.MediaRef, name, picture, entry));
                }
            }
        }

        return new ExportMediaPlan(candidates, packageRoot);

        void AddCandidate(ExportMediaCandidate candidate)
        {
            // Only the first sighting of a reference sets its place and state. A later sighting
            // that gives picture only raises ReachedByVideo.
            if (indexByReference.TryGetValue(candidate.Reference, out var existing))
            {
                var earlier = candidates[existing];
                if (candidate.ReachedByVideo && !earlier.ReachedByVideo)
                    candidates[existing] = earlier with { ReachedByVideo = true };
                return;
            }
            indexByReference[candidate.Reference] = candidates.Count;
            candidates.Add(candidate);
        }
    }

    /// <summary>Sorts a plan's candidates into export media states. A candidate whose state was
    /// already decided while collecting keeps it.</summary>
    public static ExportMediaPreflightReport Classify(ExportMediaPlan plan, MediaResolver resolver,
        bool projectIsSaved = true, Func<string, bool>? fileExists = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Without a probe, the real file system is checked.
        fileExists ??= File.Exists;

        var items = new List<ExportMediaItem>(plan.Candidates.Count);
        foreach (var candidate in plan.Candidates)
        {
            items.Add(new ExportMediaItem(
                candidate.Reference, candidate.Name,
                candidate.Predetermined ?? StateOf(candidate, plan.PackageRoot, resolver,
                    projectIsSaved, fileExists)));
        }
        return new ExportMediaPreflightReport(items);
    }

    /// <summary>
    /// A source that lives on the network, judged from the project record without touching the disk.
    /// </summary>
    private static bool IsNetworkSource(MediaManifestEntry? entry, string? packageRoot, string reference)
    {
        if (entry?.Source is MediaSource.ExternalSource external) return IsNetworkPath(external.AbsolutePath);
        // A package asset lives with the project, under the package root.
        if (entry?.Source is MediaSource.ProjectSource) return IsNetworkPath(packageRoot);
        // Otherwise the reference itself is the path.
        return IsNetworkPath(reference);
    }

    /// <summary>What a reference that resolves nowhere means. An unsaved project cannot resolve anything
    /// relative to where it will live, so it is not reported.</summary>
    private static ExportMediaState Unresolved(bool projectIsSaved)
        => projectIsSaved ? ExportMediaState.Unresolved : ExportMediaState.Available;

    /// <summary>
    /// Returns false when the probe itself failed with an I/O or access error, which is kept apart
    /// from a file known to be absent. Other exceptions propagate.
    /// </summary>
    private static bool TryExists(string path, Func<string, bool> fileExists, out bool exists)
    {
        try { exists = fileExists(path); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { exists = false; return false; }
    }

    /// <summary>
    /// A reference can be any string the project contains, so a malformed one counts as not rooted
    /// rather than throwing.
    /// </summary>
    private static bool IsRooted(string reference)
    {
        try { return Path.IsPathRooted(reference); }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Both UNC and forward-slash double-leading paths count. A null path is not on the network.
    /// </summary>
    private static bool IsNetworkPath(string? path)
        => path is not null
           && (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal));
}

public static class ExportOutputSize
{
    /// <summary>Smallest export dimension on either axis.</summary>
    public const int MinDimension = 2;

    /// <summary>Largest export dimension on either axis.</summary>
    public const int MaxDimension = 7680;

    /// <summary>Each dimension rounded down to even, and at least <see cref="MinDimension"/>.</summary>
    public static (int Width, int Height) EvenSize(int width, int height)
    {
        // Rounds down to even, so 1921 becomes 1920. Anything below 2, including zero or negative
        // values, becomes 2. There is no upper clamp here.
        int w = Math.Max(MinDimension, width / 2 * 2);
        int h = Math.Max(MinDimension, height / 2 * 2);
        return (w, h);
    }

    /// <summary>The short-side pixels of a named resolution, or 0 when it has none.</summary>
    public static int ShortSide(ExportResolution resolution) => resolution switch
    {
        ExportResolution.R720p => 720,
        ExportResolution.R1080p => 1080,
        ExportResolution.R1440p => 1440,
        ExportResolution.R4k => 2160,
        _ => 0,
    };

    /// <summary>The name shown for a resolution.</summary>
    public static string ResolutionName(ExportResolution resolution) => resolution switch
    {
        ExportResolution.R720p => "720p",
        ExportResolution.R1080p => "1080p",
        ExportResolution.R1440p => "2K",
        ExportResolution.R4k => "4K",
        ExportResolution.MatchTimeline => "Match Timeline",
        _ => resolution.ToString(),
    };

    /// <summary>A resolution's name with the size it produces for the timeline, or why it is not available.</summary>
    public static string ChoiceLabel(ExportResolution resolution, int timelineWidth, int timelineHeight)
    {
        string name = ResolutionName(resolution);
        // Only the resolution matters here. With no custom size, the codec and flags do not affect
        // TryResolve.
        var preset = new ExportPreset(name, VideoCodec.H264, resolution, null, false, false, null, ProResProfile.Hq);
        if (!TryResolve(timelineWidth, timelineHeight, preset, out int width, out int height, out _))
        {
            // A failed resolve leaves 0 × 0 when the size has no meaning, for example a timeline
            // with no picture. It leaves the computed size when only the limit was passed.
            if (width <= MaxDimension && height <= MaxDimension)
                return name + " · unavailable";
            return $"{name} · {width} × {height}, over the limit";
        }
        return $"{name} · {width} × {height}";
    }

    /// <summary>The (width, height) an export with <paramref name="preset"/> produces; throws when the
    /// size is not available.</summary>
    public static (int Width, int Height) Resolve(int timelineWidth, int timelineHeight, ExportPreset preset)
    {
        if (!TryResolve(timelineWidth, timelineHeight, preset, out int width, out int height, out string? error))
            throw new InvalidOperationException(error ?? "That export size is not available.");
        return (width, height);
    }

    public static (int Width, int Height) Resolve(Timeline? timeline, ExportPreset preset)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        return Resolve(timeline.Width, timeline.Height, preset);
    }

    /// <summary>
    /// Planned raster for export. An explicit custom size fits the timeline inside it with padding;
    /// everything else keeps the resolved raster exactly.
    /// </summary>
    public static FittedExport ResolveFrame(int timelineWidth, int timelineHeight, ExportPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        var (boxW, boxH) = Resolve(timelineWidth, timelineHeight, preset);
        // Matches the custom branch of TryResolve, so a custom box always came from the preset's
        // own width and height.
        bool explicitCustom = preset.CustomWidth is > 0 && preset.CustomHeight is > 0;
        // This path is also taken for a custom box when the timeline has no valid size.
        if (!explicitCustom || timelineWidth <= 0 || timelineHeight <= 0)
            return FittedExport.Exact(boxW, boxH); // not custom, or no valid timeline to fit

        return FitInside(timelineWidth, timelineHeight, boxW, boxH);
    }

    public static FittedExport ResolveFrame(Timeline? timeline, ExportPreset preset)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        return ResolveFrame(timeline.Width, timeline.Height, preset);
    }

    /// <summary>Whether a custom export size is allowed. It is not when under the minimum, over MaxDimension, odd when even is required, or over the timeline when upscale is forbidden.</summary>
    public static bool TryValidateCustom(int width, int height, int timelineWidth, int timelineHeight, bool allowUpscale, bool requireEven, out string? error)
    {
        error = null;
        if (width < MinDimension || height < MinDimension)
        {
            error = $"Width and height must be at least {MinDimension}×{MinDimension}.";
            return false;
        }
        if (width > MaxDimension || height > MaxDimension)
        {
            error = $"Width and height cannot exceed {MaxDimension}×{MaxDimension}.";
            return false;
        }
        if (requireEven && ((width & 1) != 0 || (height & 1) != 0))
        {
            error = "Width and height must be even for this codec.";
            return false;
        }
        if (!allowUpscale && (width > timelineWidth || height > timelineHeight))
        {
            error = $"Custom size cannot exceed the timeline ({timelineWidth}×{timelineHeight}) unless upscale is allowed.";
            return false;
        }
        return true;
    }

    /// <summary>The custom size, the timeline's size, or the short-side target matched to the timeline aspect ratio.</summary>
    public static bool TryResolve(int timelineWidth, int timelineHeight, ExportPreset preset,
        out int width, out int height, out string? error)
    {
        ArgumentNullException.ThrowIfNull(preset);
        error = null;
        width = height = 0;

        // A custom size takes priority over Resolution. It is evened, but unlike TryValidateCustom
        // it is not checked against the timeline or the minimum. EvenSize already lifts the
        // minimum.
        if (preset.CustomWidth is int cw && preset.CustomHeight is int ch && cw > 0 && ch > 0)
        {
            (width, height) = EvenSize(cw, ch);
            if (width > MaxDimension || height > MaxDimension)
            {
                error = $"Width and height cannot exceed {MaxDimension}×{MaxDimension}.";
                return false;
            }
            return true;
        }

        if (preset.Resolution == ExportResolution.MatchTimeline)
        {
            (width, height) = EvenSize(timelineWidth, timelineHeight);
            if (width > MaxDimension || height > MaxDimension)
            {
                error = $"{width}×{height} is past the {MaxDimension} pixel limit, so this size is not available.";
                return false;
            }
            return true;
        }

        int side = ShortSide(preset.Resolution);
        if (side < MinDimension)
        {
            error = "That export size is not available.";
            return false;
        }

        if (timelineWidth < 1 || timelineHeight < 1)
        {
            error = "The timeline has no picture size.";
            return false;
        }

        // The named side goes on the shorter axis, and a square timeline is treated as tall. For
        // example, 720 on a 1000 × 563 timeline gives the height 720 and a width of 720·1000/563 ≈
        // 1278.9, which rounds to 1279 and then settles on the even 1278.
        if (timelineWidth <= timelineHeight)
        {
            width = side;
            height = NearestEvenRatio(side, timelineHeight, timelineWidth);
        }
        else
        {
            height = side;
            width = NearestEvenRatio(side, timelineWidth, timelineHeight);
        }
        if (width > MaxDimension || height > MaxDimension)
        {
            error = $"{width}×{height} is past the {MaxDimension} pixel limit, so this size is not available.";
            return false;
        }
        return true;
    }

    public static FittedExport FitInside(int timelineWidth, int timelineHeight, int boxWidth, int boxHeight)
    {
        if (timelineWidth < 1 || timelineHeight < 1)
            throw new ArgumentOutOfRangeException(nameof(timelineWidth));
        if (boxWidth < MinDimension || boxHeight < MinDimension)
            throw new ArgumentOutOfRangeException(nameof(boxWidth));

        // Same aspect: the box is filled exactly.
        if ((long)timelineWidth * boxHeight == (long)timelineHeight * boxWidth)
            return FittedExport.Exact(boxWidth, boxHeight);

        // Timeline wider than the box: width fills and the derived height is floored to even.
        // Otherwise height fills and the derived width is floored to even.
        int contentW, contentH;
        // Cross-multiplying compares the aspects without division. In long it cannot overflow for
        // int sides. An equal aspect was already handled above, so this chooses which side fills.
        if ((long)boxWidth * timelineHeight <= (long)boxHeight * timelineWidth)
        {
            contentW = boxWidth;
            // For example, 1920 × 1080 into a 1000 × 1000 box gives a content height of
            // 1000·1080/1920 = 562.5, floored to 562, with a vertical pad of 219.
            contentH = FloorEvenRatio(boxWidth, timelineHeight, timelineWidth);
            // This caps the derived side at the box, evened. It only matters when rounding pushed
            // past the box.
            if (contentH > boxHeight) contentH = boxHeight - (boxHeight & 1);
        }
        else
        {
            contentH = boxHeight;
            contentW = FloorEvenRatio(boxHeight, timelineWidth, timelineHeight);
            if (contentW > boxWidth) contentW = boxWidth - (boxWidth & 1);
        }

        // The clamps come before the evening step, so an odd box side clamped to cannot remain odd
        // after it.
        contentW = Math.Clamp(contentW, MinDimension, boxWidth);
        contentH = Math.Clamp(contentH, MinDimension, boxHeight);
        // Keep both content sides even.
        if ((contentW & 1) != 0) contentW = Math.Max(MinDimension, contentW - 1);
        if ((contentH & 1) != 0) contentH = Math.Max(MinDimension, contentH - 1);

        return new FittedExport(
            boxWidth,
            boxHeight,
            contentW,
            contentH,
            (boxWidth - contentW) / 2,
            (boxHeight - contentH) / 2);
    }

    static int NearestEvenRatio(int scale, int numer, int denom)
    {
        long scaled = (long)scale * numer;
        long even = scaled / denom;
        long remainder = scaled % denom;
        // Round half up, then move an odd result to the nearer even neighbour.
        if (remainder * 2 >= denom) even++;
        if ((even & 1) != 0)
        {
            long down = even - 1, up = even + 1;
            // The distances are measured in scaled units (times denom) to avoid fractions. A tie
            // goes to the lower even value.
            long dDown = Abs(scaled - down * denom), dUp = Abs(scaled - up * denom);
            even = dDown <= dUp ? down : up;
        }
        if (even < MinDimension) return MinDimension;
        // The result is capped at int.MaxValue, so it never wraps. Callers then compare it against
        // MaxDimension.
        if (even > int.MaxValue) return int.MaxValue;
        return (int)even;
    }

    /// <summary>The scaled ratio truncated, then stepped down to even.</summary>
    static int FloorEvenRatio(int scale, int numer, int denom)
    {
        long scaled = (long)scale * numer;
        // Inputs are positive here, so truncation is the floor.
        long even = scaled / denom;                  // truncation, floor
        if ((even & 1) != 0) even--;
        if (even < MinDimension) return MinDimension;
        if (even > int.MaxValue) return int.MaxValue;
        return (int)even;
    }

    static long Abs(long value) => value < 0 ? -value : value;

    /// <summary>Result of matching a timeline raster into a planned output box.</summary>
    public readonly record struct FittedExport(
        int Width,
        int Height,
        int ContentWidth,
        int ContentHeight,
        int PadX,
        int PadY)
    {
        /// <summary>True when any pad remains (aspect letterbox, not a distorted size).</summary>
        public bool IsPadded => ContentWidth != Width || ContentHeight != Height;

        public static FittedExport Exact(int width, int height) =>
            new(width, height, width, height, PadX: 0, PadY: 0);
    }
}
