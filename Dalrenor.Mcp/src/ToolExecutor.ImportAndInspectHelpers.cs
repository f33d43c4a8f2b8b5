/*
 * Runs background imports and hosted generation jobs, and reads project state for the inspection
 * tools. Background work is started with Task.Run and never awaited. Manifest reads and writes go
 * through ProjectHub.RunSerialized, and edits that change the manifest also hold _sessionLock. An
 * import fetches a file into a staging directory, moves it into the project package and commits
 * it; a hosted job turns its failures and cancellations into placeholder status text. Both kinds
 * of job unregister the generation cancel for their id in a finally block, whether they succeed or
 * fail.
 */
using System.Text.Json.Nodes;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Transcription;
using Dalrenor.Generation;
using IoPath = System.IO.Path;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    /// <summary>
    /// Runs work in the background and records how it ended on the placeholder entry. Nothing is
    /// rethrown to the caller, so every outcome has to end up as a status update, a deferral or a
    /// suspension note.
    /// </summary>
    private static void StartHostedOperation(
        ProjectSession session,
        string placeholderId,
        Func<CancellationToken, Task> work,
        CancellationToken token)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                try
                {
                    await work(token).ConfigureAwait(false);
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    // If the placeholder is still an images or media job, the hosted side is asked
                    // to finish the cancellation and no status is written here.
                    if (ProjectHub.RunSerialized(() =>
                    {
                        var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == placeholderId);
                        return entry is not null && (IsImagesJob(entry) || IsMediaJob(entry));
                    }))
                    {
                        try
                        {
                            await FinishHostedCancelAsync(session, placeholderId).ConfigureAwait(false);
                        }
                        catch (Exception suspended) when (
                            HostedStatusReads.IsStillWorking(suspended)
                            || HostedStatusReads.IsSuspended(suspended))
                        {
                            if (HostedStatusReads.IsSuspended(suspended))
                            {
                                NoteSuspendedOnce();
                            }
                        }
                        return;
                    }
                    try
                    {
                        await ConfirmImageCancellationAsync(session, placeholderId).ConfigureAwait(false);
                        await ConfirmMediaCancellationAsync(session, placeholderId).ConfigureAwait(false);
                        // The placeholder is read again after the two confirmations, so its kind
                        // at that moment picks the status message.
                        var placeholder = ProjectHub.RunSerialized(() =>
                            session.Manifest.Entries.FirstOrDefault(e => e.Id == placeholderId));
                        var commandImportKind = placeholder is not null
                            && (IsImagesJob(placeholder) || IsMediaJob(placeholder));
                        UpdatePlaceholderStatus(
                            session,
                            placeholderId,
                            commandImportKind ? "failed: Cancellation requested" : "failed: Cancelled",
                            null,
                            null);
                    }
                    catch (Exception unknown)
                    {
                        UpdatePlaceholderStatus(
                            session,
                            placeholderId,
                            "failed: Cancellation unconfirmed. " + GenerationHttpErrors.Describe(unknown),
                            null,
                            null);
                    }
                }
                catch (Exception deferredTransport) when (HostedTransportDeferred(session, placeholderId, deferredTransport))
                {
                    if (HostedStatusReads.IsSuspended(deferredTransport))
                    {
                        NoteSuspendedOnce();
                    }
                }
                catch (Exception ex)
                {
                    UpdatePlaceholderStatus(session, placeholderId, "failed: " + GenerationHttpErrors.Describe(ex), null, null);
                }
            }
            finally
            {
                // Runs on every path, including success, cancellation and failure.
                UnregisterGenerationCancel(placeholderId);
            }
        });
    }

    /// <summary>
    /// Ids are matched ordinally. The first match wins, and null means there is none.
    /// </summary>
    private static Timeline? FindTimeline(IEnumerable<Timeline> timelines, string timelineId)
        => timelines.FirstOrDefault(t => string.Equals(t.Id, timelineId, StringComparison.Ordinal));

    private static MediaManifestEntry? ReadPlaceholderEntry(ProjectSession session, string placeholderId)
        => ProjectHub.RunSerialized(() => session.Manifest.Entries.FirstOrDefault(e => e.Id == placeholderId));

    /// <summary>
    /// Wraps a download so that StartImportSettle can call it with the staging file path and the
    /// token.
    /// </summary>
    private static Func<string, CancellationToken, Task> DownloadFetch(Uri uri)
        => (staging, token) => DownloadImportAsync(uri, staging, token);

    private static Func<string, CancellationToken, Task> CopyFetch(FileInfo info)
        => (staging, token) => CopyImportAsync(info.FullName, staging, token);

    /// <summary>
    /// Fetches an import into a staging directory, then moves it into the package and commits it. A
    /// failure, a cancellation or a commit that is not applied deletes the landed file. Staging
    /// cleanup, release and unregistering always run at the end.
    /// </summary>
    private static void StartImportSettle(
        ProjectSession captured,
        string id,
        string relativePath,
        ClipType type,
        MediaManifestEntry? knownMetadata,
        string stagingDirectory,
        Func<string, CancellationToken, Task> fetch,
        CancellationToken token)
    {
        _ = Task.Run(async () =>
        {
            // Holds where the fetched file currently sits, staging or package, so the cleanup
            // deletes the right copy.
            string? landed = null;
            try
            {
                Directory.CreateDirectory(stagingDirectory);
                var staged = IoPath.Combine(stagingDirectory, IoPath.GetFileName(relativePath));
                await fetch(staged, token).ConfigureAwait(false);
                // Stops a cancelled import before it is probed or moved, even if the fetch itself
                // finished.
                token.ThrowIfCancellationRequested();
                // Known metadata skips probing the staged file.
                var ready = ReadyOutcome(knownMetadata ?? ProbeImported(type, staged));
                landed = staged;
                // A Moved commit sends the loop round again, so the target is resolved under the
                // package path as it is now. For example, Moved on attempts 1 and 2 gives a third
                // try, and that try ends the loop whatever it returns.
                for (var attempt = 1; ; attempt++)
                {
                    var packagePath = ProjectHub.RunSerialized(() => captured.PackagePath);
                    var target = packagePath is null ? null : MediaResolver.ResolveProjectPath(packagePath, relativePath);
                    if (target is null)
                    {
                        // A session without a package path cannot take the import. The catch below
                        // deletes the file and reports the failure.
                        throw new InvalidOperationException("the project's package can no longer be written");
                    }
                    // The move is skipped when the file already sits at the target. File.Move runs
                    // with overwrite off, so an existing target throws and the import fails.
                    if (!PathEquals(target, landed))
                    {
                        Directory.CreateDirectory(IoPath.GetDirectoryName(target)!);
                        File.Move(landed, target, false);
                        landed = target;
                    }
                    // The package path read in this attempt is passed along with the commit.
                    var commit = CommitImport(captured, id, packagePath, ready);
                    // Any outcome other than Moved ends the loop, and so does the third attempt;
                    // only Applied keeps the landed file.
                    if (commit != ImportCommit.Moved || attempt >= 3)
                    {
                        if (commit == ImportCommit.Applied)
                        {
                            RecordSettled(id, true, ready);
                            return;
                        }
                        // An outcome that is not applied deletes the file and returns without
                        // calling FailImport.
                        TryDeleteFile(landed);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                if (landed is not null)
                {
                    TryDeleteFile(landed);
                }
                // FailImport gets the token as well as the exception.
                FailImport(captured, id, token, ex);
            }
            finally
            {
                TryDeleteDirectory(stagingDirectory);
                ReleaseImport(id);
                UnregisterGenerationCancel(id);
            }
        });
    }

    /// <summary>
    /// Reads three values in one serialized call. DestinationExists is already true when a
    /// destination path is used, because those folders are created later.
    /// </summary>
    private static (string? PackagePath, bool ManifestUnreadable, bool DestinationExists) ReadImportDestination(
        ProjectSession session,
        bool useDestinationPath,
        string? parentFolderId)
        => ProjectHub.RunSerialized(() => (
            session.PackagePath,
            session.ManifestUnreadable,
            useDestinationPath || MediaLibraryCommands.FolderExistsOrRoot(session.Manifest, parentFolderId)));

    /// <summary>
    /// Adds prepared media entries to the manifest and creates any missing folders on their paths.
    /// It returns how many folders were created and the new entry ids. The whole change runs
    /// serialized and under _sessionLock.
    /// </summary>
    private static (int FoldersCreated, List<string> MediaRefs) CompletePreparedMediaImport(
        ProjectSession session,
        List<(MediaLibraryCommands.PreparedMediaImport Prepared, List<string> Segments)> preparedItems,
        bool useDestinationPath,
        string? parentFolderId,
        List<string> destSegments)
    {
        var foldersCreated = 0;
        var mediaRefs = new List<string>();
        ProjectHub.RunSerialized(() =>
        {
            lock (_sessionLock)
            {
                // These conditions are checked again here, inside the lock, before anything is
                // changed.
                if (session.ManifestUnreadable)
                {
                    throw new InvalidOperationException("media manifest is unreadable; save a compatible project before adding media");
                }

                if (!useDestinationPath && !MediaLibraryCommands.FolderExistsOrRoot(session.Manifest, parentFolderId))
                {
                    throw new InvalidOperationException("destination folder not found: " + parentFolderId);
                }
                // Reference items get their prepared grant, or a new grant for their destination
                // path. The grants are allowed before the entries are added.
                var grants = preparedItems
                    .Where(p => p.Prepared.IsReference)
                    .Select(p => p.Prepared.Grant ?? ExternalMediaAccess.CreateGrant(p.Prepared.DestinationPath))
                    .ToList();
                if (grants.Count > 0)
                {
                    session.ExternalMedia.AllowPrepared(grants);
                }
                // Called before the first folder or entry change below.
                session.RecordBeforeEdit();
                // Keys are slash-joined paths that start with the root id. Like the name match,
                // they ignore case, so a folder created earlier in this call is reused and not
                // created twice.
                var folderCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // Walks the segments from rootParentId and finds or creates one folder per level.
                // For example, a null root with ["Clips","Day1"] looks up "/Clips" and then
                // "/Clips/Day1". An empty segment list returns rootParentId unchanged.
                string? ResolveFolderPath(string? rootParentId, IReadOnlyList<string> segments)
                {
                    var currentParent = rootParentId;
                    var currentPath = rootParentId ?? "";
                    foreach (var seg in segments)
                    {
                        var path = currentPath + "/" + seg;
                        if (folderCache.TryGetValue(path, out var cached))
                        {
                            currentParent = cached;
                            currentPath = path;
                            continue;
                        }
                        var existing = session.Manifest.Folders.FirstOrDefault(f =>
                            f.ParentFolderId == currentParent
                            && string.Equals(f.Name, seg, StringComparison.OrdinalIgnoreCase));
                        if (existing is not null)
                        {
                            currentParent = existing.Id;
                        }
                        else
                        {
                            var folder = new MediaFolder
                            {
                                Id = Guid.NewGuid().ToString().ToUpperInvariant(),
                                Name = seg,
                                ParentFolderId = currentParent,
                            };
                            session.Manifest.Folders.Add(folder);
                            currentParent = folder.Id;
                            foldersCreated++;
                        }
                        // currentParent is not null here, because it was just set to an existing
                        // or new folder id.
                        folderCache[path] = currentParent!;
                        currentPath = path;
                    }
                    return currentParent;
                }

                var baseParent = useDestinationPath
                    ? ResolveFolderPath(null, destSegments)
                    : parentFolderId;
                // Each item goes under the base folder plus its own segments. The cache is shared
                // across items, so a common subfolder is made only once.
                foreach (var (prepared, segments) in preparedItems)
                {
                    prepared.Entry.FolderId = ResolveFolderPath(baseParent, segments);
                    session.Manifest.Entries.Add(prepared.Entry);
                    mediaRefs.Add(prepared.Entry.Id);
                }
                session.MarkDirty();
            }
        });
        // The results are filled by the serialized callback, which has finished by this point.
        return (foldersCreated, mediaRefs);
    }

    /// <summary>
    /// The lookup runs each time the returned function is called, against the manifest at that
    /// moment. An unknown ref gives null.
    /// </summary>
    private static Func<string, string?> AssetPathResolver(ProjectSession session)
        => mediaRef =>
        {
            var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef);
            return entry is not null ? ResolveAssetPath(session, entry) : null;
        };

    /// <summary>
    /// Returns false only when no entry has the ref. An entry without generation input still
    /// returns true, and it is still marked dirty and saved.
    /// </summary>
    private static bool RequestGenerationCancel(ProjectSession session, string mediaRef)
    {
        // This lookup runs outside the serialized block that follows.
        var entry = session.Manifest.Entries.FirstOrDefault(e =>
            string.Equals(e.Id, mediaRef, StringComparison.Ordinal));
        if (entry is null)
        {
            return false;
        }
        ProjectHub.RunSerialized(() =>
        {
            lock (_sessionLock)
            {
                if (entry.GenerationInput is { } input)
                {
                    input.CancelRequested = true;
                }
                // The dirty mark and save apply to the session the entry was found in.
                session.MarkDirty();
                // A session that has no package path is only marked dirty, not saved.
                if (!string.IsNullOrEmpty(session.PackagePath))
                {
                    session.Save(null);
                }
            }
        });
        return true;
    }

    /// <summary>
    /// Lists every timeline with its duration, computed from the rate and the total frames. The
    /// folder id and folder path are added only when present.
    /// </summary>
    private static List<Dictionary<string, object>> ListTimelines(ProjectSession session)
        => session.ProjectFile.Timelines.Select(t =>
        {
            var item = new Dictionary<string, object>
            {
                ["timelineId"] = t.Id,
                ["name"] = t.Name,
                ["active"] = t.Id == session.ProjectFile.ActiveTimelineId,
                ["durationSeconds"] = t.Rate.SecondsForFrames(t.TotalFrames),
            };
            if (t.FolderId is not null)
            {
                item["folderId"] = t.FolderId;
            }
            var folder = MediaLibraryCommands.FolderPathString(session.Manifest, t.FolderId);
            if (folder is not null)
            {
                item["folder"] = folder;
            }
            return item;
        }).ToList();

    /// <summary>
    /// Builds a snapshot of one media entry from the current session in a single serialized call.
    /// The third value is always false.
    /// </summary>
    private static (Dictionary<string, object> Info, string FilePath, bool, ClipType Type, double Duration, bool? HasAudio, Clip? Clip, (double Fps, MediaManifestEntry Entry, MediaResolver Resolver) Source)
        ReadMediaSnapshot(string mediaRef, string? clipId)
        => ProjectHub.RunSerialized(() =>
        {
            var session = GetSession();
            var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef);
            if (entry is null)
            {
                throw new InvalidOperationException("Media asset not found: " + mediaRef);
            }
            var info = new Dictionary<string, object>
            {
                ["id"] = entry.Id,
                ["name"] = entry.Name,
                ["type"] = entry.Type.ToString().ToLowerInvariant(),
                ["durationSeconds"] = entry.Duration,
                ["hasAudio"] = entry.HasAudio ?? false,
            };
            if (entry.SourceWidth is { } width)
            {
                info["width"] = width;
            }
            if (entry.SourceHeight is { } height)
            {
                info["height"] = height;
            }
            if (entry.SourceFps is { } fps)
            {
                info["fps"] = fps;
            }
            // A blocked entry gets an empty file path and is flagged with externalAccess set to
            // notAllowed.
            var blocked = session.Resolver.IsBlocked(entry);
            var filePath = blocked ? "" : session.Resolver.ResolvePath(entry) ?? "";
            if (blocked)
            {
                info["externalAccess"] = "notAllowed";
            }
            // The clip is searched only on the active timeline, and it has to reference this media
            // entry.
            var clip = clipId is null
                ? null
                : session.ActiveTimeline.Tracks.SelectMany(track => track.Clips).FirstOrDefault(c => c.Id == clipId);
            if (clipId is not null && clip is null)
            {
                throw new InvalidOperationException("Clip not found: " + clipId);
            }
            if (clip is not null && !string.Equals(clip.MediaRef, entry.Id, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"Clip {clipId} does not reference mediaRef {mediaRef} (it references {clip.MediaRef})");
            }
            return (info, filePath, false, entry.Type, entry.Duration, entry.HasAudio, clip,
                (session.ActiveTimeline.Rate.FramesPerSecond, entry, session.Resolver));
        });

    /// <summary>
    /// Returns the midpoints of count equal slices. For example, start 10, span 4 and count 2 give
    /// 11 and 13. A count of 0 gives an empty array.
    /// </summary>
    private static double[] SampleTimes(double windowStart, double span, int count)
        => Enumerable.Range(0, count).Select(i => windowStart + span * (i + 0.5) / count).ToArray();

    /// <summary>
    /// Keeps the segments and words that overlap the window and gives each one a start and an end
    /// position. The overlap test is strict, so a segment that ends exactly at windowStart is left
    /// out.
    /// </summary>
    private static (object[][] Segments, object[][] Words) TranscriptInWindow(
        IEnumerable<TranscriptionSegment> segments,
        IEnumerable<TranscriptionWord> words,
        Clip? clip,
        double fps,
        double speed,
        double windowStart,
        double windowEnd)
    {
        // Without a clip, the position is the time in seconds, rounded to three places. With a
        // clip, the source frame minus the trim is divided by speed and added to StartFrame, then
        // clamped to the clip. For example, 3 s at 30 fps with trim 30, speed 2 and StartFrame 100
        // gives (90 - 30) / 2 + 100 = 130.
        object Position(double seconds)
        {
            if (clip is null)
            {
                return Round3(seconds);
            }
            return Math.Clamp(
                (int)Math.Round(clip.StartFrame + (seconds * fps - clip.TrimStartFrame) / speed, MidpointRounding.AwayFromZero),
                clip.StartFrame,
                clip.EndFrame);
        }

        var segmentRows = segments
            .Where(seg => seg.End > windowStart && seg.Start < windowEnd)
            .Select(seg => new object[]
            {
                TranscriptionSpecials.StripSpecialTokens(seg.Text),
                Position(seg.Start),
                Position(seg.End),
            })
            .ToArray();
        // Words without both a start and an end time are dropped. Unlike segment text, word text
        // is not stripped of special tokens.
        var wordRows = words
            .Where(w => w.Start is { } start && w.End is { } end && end > windowStart && start < windowEnd)
            .Select(w => new object[] { w.Text, Position(w.Start!.Value), Position(w.End!.Value) })
            .ToArray();
        return (segmentRows, wordRows);
    }

    /// <summary>
    /// Imports inline bytes if present, otherwise a solid matte, and returns null when neither is
    /// given. A non-blank folderPath takes precedence over folderId. The folder is resolved in its
    /// own serialized call before the import.
    /// </summary>
    private static MediaManifestEntry? ImportSourceMedia(
        ProjectSession session,
        JsonObject source,
        string? targetName,
        string? folderPath,
        string? folderId)
    {
        string? ResolveTargetFolder()
            => string.IsNullOrWhiteSpace(folderPath) ? folderId : ResolveFolderId(session, folderPath);

        var base64 = source["bytes"]?.GetValue<string>();
        var matte = source["matte"] as JsonObject;
        if (base64 is not null)
        {
            var resolvedFolderId = ProjectHub.RunSerialized(() => ResolveTargetFolder());
            return ProjectHub.RunSerialized(() =>
            {
                var result = MediaLibraryCommands.ImportBase64(
                    session,
                    base64,
                    source["mimeType"]?.GetValue<string>() ?? string.Empty,
                    targetName,
                    resolvedFolderId,
                    ValidateAndProbeImportedMediaMetadata,
                    out var entry);
                // A failed result without its own error falls back to a fixed message.
                if (!result.Ok || entry is null)
                {
                    throw new InvalidOperationException(result.Error ?? "source.bytes import failed");
                }
                return entry;
            });
        }
        if (matte is not null)
        {
            var resolvedFolderId = ProjectHub.RunSerialized(() => ResolveTargetFolder());
            return ProjectHub.RunSerialized(() =>
            {
                var result = MediaLibraryCommands.CreateMatte(
                    session,
                    matte["hex"]?.GetValue<string>() ?? string.Empty,
                    matte["aspectRatio"]?.GetValue<string>(),
                    targetName,
                    resolvedFolderId,
                    out var entry);
                if (!result.Ok || entry is null)
                {
                    throw new InvalidOperationException(result.Error ?? "source.matte import failed");
                }
                return entry;
            });
        }
        return null;
    }
}
