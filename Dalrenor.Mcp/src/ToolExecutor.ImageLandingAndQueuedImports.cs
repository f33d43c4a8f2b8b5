using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dalrenor.Core;
using Dalrenor.Core.Account;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Generation;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Media;
using Dalrenor.Generation;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    private static async Task LandImageOutputsAsync(
        ProjectSession session, string placeholderId, string packagePath,
        IReadOnlyList<string> resultUrls, string jobId, CancellationToken token,
        GenerationService service)
    {
        // A successful job with no URLs would leave landed empty and fail on landed[0] below, so
        // it is rejected up front with a clearer message.
        if (resultUrls.Count == 0)
            throw new InvalidOperationException("Generation succeeded but returned no result URLs.");

        UpdatePlaceholderStatus(session, placeholderId,
            ImportDownloadingStatus, jobId, resultUrls.ToList());
        IReadOnlyList<string> landed = await service.DownloadAndLandAssetsAsync(
            resultUrls, packagePath, placeholderId, token).ConfigureAwait(false);

        ProjectHub.RunSerialized(() =>
        {
            lock (_sessionLock)
            {
                MediaManifestEntry? entry =
                    session.Manifest.Entries.FirstOrDefault(e => e.Id == placeholderId);
                // The placeholder may have been deleted while downloading; the landed files are
                // then left without any manifest entry.
                if (entry is null) return;

                // Captured before new dimensions are applied, so the refit can tell whether clips
                // were placed while the entry had no size.
                bool hadSize = HasSourceSize(entry);
                entry.Source = MediaSource.Project("media/" + Path.GetFileName(landed[0]));
                entry.GenerationStatus = CompletedGenerationStatus();
                GenerationEntryGuard.Touch(entry);
                // Images carry no duration; the zero matches the value new siblings get below.
                entry.Duration = 0;
                ApplyImageDimensions(entry, landed[0]);
                RefitClipsPlacedBeforeSize(session, entry, hadSize);

                var input = entry.GenerationInput;
                if (input is not null && !string.IsNullOrEmpty(jobId))
                    input.BackendJobId = jobId;

                // siblingFor(_:outputIndex:) fallback for a record made before
                // the hosted image client learned to persist backendJobId:
                // placeholderId is the job key in that era, so siblings
                // generated after the upgrade still group under it instead of
                // landing as orphan "job:<guid>" records the Batch card
                // ignores.
                string siblingGroupId = !string.IsNullOrEmpty(jobId) ? "job:" + jobId : "placeholder:" + placeholderId;
                // Output 0 reuses the placeholder itself; outputs 1 and up become sibling entries,
                // so three URLs give the placeholder plus two siblings named "<name> 2" and
                // "<name> 3".
                for (int n = 1; n < landed.Count; n++)
                {
                    string siblingId = SiblingOutputId(siblingGroupId, n);
                    MediaManifestEntry? sibling =
                        session.Manifest.Entries.FirstOrDefault(e => e.Id == siblingId);
                    // An existing sibling comes from an earlier landing of the same job and is
                    // updated in place instead of duplicated.
                    if (sibling is null)
                    {
                        // Settings and source ids are copied into new collections, so editing one
                        // sibling's input never alters the placeholder's.
                        sibling = new MediaManifestEntry
                        {
                            Id = siblingId,
                            Name = entry.Name + " " + (n + 1),
                            Type = ClipType.image,
                            Source = MediaSource.Project("media/" + Path.GetFileName(landed[n])),
                            Duration = 0,
                            FolderId = entry.FolderId,
                            GenerationInput = new GenerationInput
                            {
                                Prompt = input?.Prompt ?? "",
                                Model = input?.Model ?? "",
                                Operation = input?.Operation,
                                Settings = input?.Settings is null
                                    ? null
                                    : new Dictionary<string, string>(input.Settings),
                                SourceAssetIds = input?.SourceAssetIds is null
                                    ? null
                                    : [.. input.SourceAssetIds],
                                MaskAssetId = input?.MaskAssetId,
                                QuoteId = input?.QuoteId,
                                QuotedCredits = input?.QuotedCredits,
                                ChargedCredits = input?.ChargedCredits,
                                BackendJobId = jobId,
                                OutputIndex = n,
                                ResultUrls = resultUrls.ToList(),
                                CreatedAt = input?.CreatedAt,
                            },
                        };
                        session.Manifest.Entries.Add(sibling);
                    }
                    else
                    {
                        sibling.Source = MediaSource.Project("media/" + Path.GetFileName(landed[n]));
                        sibling.GenerationStatus = CompletedGenerationStatus();
                        GenerationEntryGuard.Touch(sibling);
                        if (sibling.GenerationInput is not null && !string.IsNullOrEmpty(jobId))
                            sibling.GenerationInput.BackendJobId = jobId;
                    }
                    ApplyImageDimensions(sibling, landed[n]);
                }

                session.MarkDirty();
                session.Save();
            }
        });
    }

    private static bool HasSourceSize(MediaManifestEntry entry) =>
        entry.SourceWidth is > 0 && entry.SourceHeight is > 0;

    // Mirrors GenerationResultCompletion's refit: a generation lands as a bare
    // placeholder (duration/size 0) and addClip can put it on a track before the
    // pixels exist. Fit/Fill treat a 0x0 source as square until the file lands,
    // and nothing ever revisits the clip — so when the size arrives here, refit
    // only the clips that were placed while it had none, leaving intentional
    // manual geometry and independent audio/video pairs alone.
    private static void RefitClipsPlacedBeforeSize(ProjectSession session, MediaManifestEntry entry, bool hadSize)
    {
        // A size already known before landing, or a file whose size could not be read, leaves
        // every clip as it is.
        if (hadSize || !HasSourceSize(entry)) return;
        ClipRefit.AfterSourceSizeKnown(session.ProjectFile.Timelines, entry);
    }

    private static void ApplyImageDimensions(MediaManifestEntry entry, string landedPath)
    {
        // An unreadable image keeps whatever dimensions the entry already had rather than zeroing
        // them.
        if (ImageDimensions.TryRead(landedPath, out int w, out int h))
        {
            entry.SourceWidth = w;
            entry.SourceHeight = h;
        }
    }

    // Refreshes the hosted account balance on the serialized queue.
    private static void RefreshImageBalance()
    {
        ProjectHub.RunSerialized(() =>
        {
            HostedRuntime.Session?.RefreshBalanceAsync();
        });
    }

    private static async Task ConfirmImageCancellationAsync(ProjectSession session, string id)
    {
        GenerationInput? input = ProjectHub.RunSerialized(() =>
            session.Manifest.Entries.FirstOrDefault(e => e.Id == id)?.GenerationInput);
        if (input is null || !IsImagesOperation(input.Operation))
            return;

        HostedImageClient client = GetImageClient();
        // The submission route needs both a quote id and a submit key that parses as a GUID;
        // otherwise cancellation falls back to the backend job id.
        if (!string.IsNullOrEmpty(input.QuoteId)
            && Guid.TryParse(input.SubmitKey, out Guid submitKeyUuid))
        {
            await client.CancelSubmissionAsync(input.QuoteId, submitKeyUuid).ConfigureAwait(false);
        }
        else if (!string.IsNullOrEmpty(input.BackendJobId))
        {
            await client.CancelJobAsync(input.BackendJobId).ConfigureAwait(false);
        }
        else
        {
            // With no submission identity and no job id there is nothing to cancel, and the
            // balance is not refreshed.
            throw new GenerationException("No saved submission was found.");
        }
        RefreshImageBalance();
    }

    // Recovers an image job left pending by a previous session, from the stored
    // result URLs, the stored backend job id, or the persisted submit identity.
    private static bool TryRecoverImagesJob(
        ProjectSession session,
        MediaManifestEntry entry,
        string packagePath)
    {
        GenerationInput? input = entry.GenerationInput;
        if (!IsImagesJob(entry) || input is null) return false;

        // A recoverable image job with no client available throws instead of returning false, so
        // the caller can report the unavailable service.
        if (TryGetImageClient() is null)
            throw new InvalidOperationException(GenerationUnavailableMessage());

        IReadOnlyList<string>? urls = input.ResultUrls;
        string? backendJobId = input.BackendJobId;
        bool hasSubmitIdentity =
            Guid.TryParseExact(input.SubmitKey, "D", out _);
        // Recovery needs stored result URLs, a backend job id, or a quote id paired with a GUID
        // submit key in "D" format; with none, the job is not adopted.
        if ((urls is null || urls.Count <= 0)
            && string.IsNullOrEmpty(backendJobId)
            && (string.IsNullOrEmpty(input.QuoteId) || !hasSubmitIdentity))
        {
            return false;
        }
        string id = entry.Id;
        RememberHostedJob(session, id, "image", ClipType.image.ToString(), false);
        // A cancel requested before the restart is carried into the pending job so the watcher
        // honours it.
        if (input.CancelRequested == true)
            PendingGenerations!.Update(id, job => job.CancelRequested = true);
        EnsureHostedWatcher();
        return true;
    }

    /// <summary>
    /// Test seam: when set, <see cref="DownloadImportAsync"/> uses this instead
    /// of <see cref="RemoteMediaDownloader.DownloadAsync"/>, so the HTTPS/SSRF
    /// policy is exercised without a real network connection.
    /// </summary>
    public static Func<Uri, string, CancellationToken, Task<RemoteDownloadResult>>? ImportDownloadOverride { get; set; }

    // MARK: - Queued media import

    /// <summary>
    /// Queues a download from a remote HTTPS URL as an import placeholder with
    /// identical validation, SSRF policy, MIME/extension policy, and placeholder
    /// lifecycle as the foreground path — it differs only in running that
    /// download on a background task.
    /// </summary>
    private static object? TryQueueUrlImport(
        ProjectSession session, string url, string? mimeOverride, string? name, string? folderId)
    {
        Uri uri = ValidateImportUrl(url);

        string ext;
        ClipType type;
        if (!string.IsNullOrWhiteSpace(mimeOverride))
        {
            if (!MediaLibraryCommands.TryGetMimeType(mimeOverride, out ext, out type))
                throw new InvalidOperationException($"import_media: unsupported source.mimeType '{mimeOverride}'");
        }
        else
        {
            string urlExt = Path.GetExtension(uri.LocalPath).ToLowerInvariant();
            // A null return hands control back to the foreground import, which reports the MIME
            // error for an extensionless URL.
            if (string.IsNullOrEmpty(urlExt)) return null; // extensionless URL: foreground path fails with the upstream MIME message
            if (!MediaLibraryCommands.TryGetTypeFromExtension(urlExt, out type))
                throw new InvalidOperationException($"unsupported file extension '{urlExt}'");

            ext = urlExt.TrimStart('.');
        }

        // An explicit name wins; otherwise the name comes from the sanitised last path segment
        // without its extension.
        string displayName = name ?? Path.GetFileNameWithoutExtension(MakeSafeDownloadFilename(Path.GetFileName(uri.LocalPath), "." + ext));

        var importInput = new MediaImportInput { SourceUrl = uri.AbsoluteUri, CreatedAt = DateTimeOffset.UtcNow };
        return QueueImport(session, type, ext, displayName, folderId, importInput, null,
            (staging, token) => DownloadImportAsync(uri, staging, token));
    }

    /// <summary>
    /// Queues a local-file copy import for a file at least
    /// <see cref="QueuedCopyThresholdBytes"/>, creating the same background
    /// placeholder as the URL import and copying via CopyToAsync instead of
    /// downloading. Returns null for a missing/unreadable file or an
    /// unrecognized extension, so the foreground copy (NotFound/MIME errors)
    /// handles error cases exactly as before.
    /// </summary>
    private static object? TryQueueCopyImport(
        ProjectSession session, string sourcePath, string? name, string? folderId)
    {
        FileInfo info;
        string ext;
        try
        {
            info = new FileInfo(sourcePath);
            // Files under the threshold, and missing files, return null so the foreground copy
            // handles them.
            if (!info.Exists || info.Length < QueuedCopyThresholdBytes) return null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException or UnauthorizedAccessException)
        {
            return null;
        }

        string extWithDot = info.Extension.ToLowerInvariant();
        // An unrecognised extension also returns null, leaving the foreground path to raise its
        // usual MIME error.
        if (!MediaLibraryCommands.TryGetTypeFromExtension(extWithDot, out ClipType fileType))
            return null;

        string displayName = name ?? Path.GetFileNameWithoutExtension(info.FullName);
        ext = extWithDot.TrimStart('.');

        var probed = new MediaManifestEntry { Type = fileType };
        // Probing before anything is queued means an invalid local file fails now, at queue time,
        // rather than inside the background job.
        ValidateAndProbeImportedMediaMetadata(probed, info.FullName);
        var importInput = new MediaImportInput { SourcePath = info.FullName, CreatedAt = DateTimeOffset.UtcNow };
        return QueueImport(session, fileType, ext, displayName, folderId, importInput, probed,
            (staging, token) => CopyImportAsync(info.FullName, staging, token));
    }

    /// <summary>
    /// Shared tail for the queued URL-download and local-copy imports: validate
    /// the destination folder and project open state, create the placeholder,
    /// save, and start the background fetch job — identical behavior for both
    /// kinds, differing only in <paramref name="fetch"/>, which writes the
    /// staging file given a per-call cancellation token.
    /// </summary>
    private static object QueueImport(
        ProjectSession session, ClipType type, string ext, string name, string? folderId,
        MediaImportInput importInput, MediaManifestEntry? probed,
        Func<string, CancellationToken, Task> fetch)
    {
        // The id is an upper-case GUID; its first eight characters, lower-cased, name the media
        // file, so "3F2A9C1D-..." lands as "media/imported-3f2a9c1d.<ext>".
        string placeholderId = Guid.NewGuid().ToString().ToUpperInvariant();
        string fileName = "imported-" + placeholderId[..8].ToLowerInvariant() + "." + ext;
        string placeholderPath = $"media/{fileName}";

        var placeholder = new MediaManifestEntry
        {
            Id = placeholderId,
            Name = name,
            Type = type,
            Source = MediaSource.Project(placeholderPath),
            FolderId = folderId,
            GenerationStatus = ImportDownloadingStatus,
            ImportInput = importInput,
        };
        // Copy imports arrive with their metadata already probed, so the placeholder shows its
        // duration and size while the copy runs.
        if (probed is not null) CopyProbedMetadata(probed, placeholder);

        // Claimed before the serialized reservation below: a fast import's
        // background task could otherwise finish and commit its terminal
        // state in the window between the reservation landing and this
        // registration.
        TryClaimImport(placeholderId);

        string packagePath;
        try
        {
            packagePath = ProjectHub.RunSerialized(() =>
            {
                lock (_sessionLock)
                {
                    // These checks run inside the serialized section so the manifest state and
                    // package path cannot change between the check and the add.
                    if (session.ManifestUnreadable)
                        throw new InvalidOperationException(
                            "media manifest is unreadable; save a compatible project before adding media");

                    string? p = session.PackagePath;
                    if (string.IsNullOrWhiteSpace(p))
                        throw new InvalidOperationException("open a project package before importing media");

                    if (!MediaLibraryCommands.FolderExistsOrRoot(session.Manifest, folderId))
                        throw new InvalidOperationException("destination folder not found: " + folderId);

                    session.RecordBeforeEdit();
                    session.Manifest.Entries.Add(placeholder);
                    session.MarkDirty();
                    // A failed save is swallowed; the placeholder stays in memory as dirty and the
                    // fetch still starts.
                    TrySave(session);
                    return p;
                }
            });
        }
        catch
        {
            // Nothing was persisted: release the claim so no phantom
            // in-flight job lingers.
            ReleaseImport(placeholderId);
            throw;
        }

        // The staging directory sits beside the package, not inside it; the trimmed trailing
        // separator makes GetDirectoryName return the package's parent.
        string stagingDirectory = Path.Combine(
            Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(packagePath)))!,
            $".dalrenor-import-{Guid.NewGuid():N}.partial");
        StartImportSettle(session, placeholderId, placeholderPath, type, probed, stagingDirectory, fetch, RegisterGenerationCancel(placeholderId));
        return new Dictionary<string, object?>
        {
            ["mediaRef"] = placeholderId,
            ["name"] = name,
            ["type"] = type.ToString(),
            ["status"] = ImportDownloadingStatus,
            ["note"] = (importInput.SourceUrl is not null ? "Downloading" : "Copying") +
                       " in the background. Poll get_media with ids:[mediaRef] until generationStatus clears; 'failed: <reason>' means it did not land.",
        };
    }

    /// <summary>
    /// Re-lands or cleans up every imported placeholder that was left downloading
    /// when the previous process exited. A timeline-blocked placeholder cannot be
    /// inspected or safely removed until its file can be resolved, so
    /// those are left alone exactly as before.
    /// </summary>
    public static void ResolveInterruptedImports(ProjectSession session)
    {
        // A session with no package path has nowhere to resolve placeholder files, so there is
        // nothing to recover.
        if (session is null || string.IsNullOrEmpty(session.PackagePath)) return;
        var pending = ProjectHub.RunSerialized(() =>
        {
            lock (_sessionLock)
            {
                return session.Manifest.Entries
                    .Where(IsPendingImport)
                    .Where(e => !session.Resolver.IsBlocked(e))
                    .Select(e => (e.Id, e.Type, Path: session.Resolver.ResolvePath(e), Entry: e))
                    .ToList();
            }
        });
        // Only placeholders whose external media is reported available are considered; the rest
        // keep their downloading status for a later sweep.
        pending = pending.Where(c => session.Resolver.ExternalState(c.Entry) == ExternalMediaState.Allowed).ToList();
        if (pending.Count == 0) return;

        // Capture an earlier settle's outcome when one exists and apply it, or
        // mark genuinely interrupted imports, during this same serialized pass.
        var reapply = new Dictionary<string, SettledImport>(StringComparer.Ordinal);
        var interrupted = new HashSet<string>(StringComparer.Ordinal);
        // Entries already claimed by a running fetch or settle job are skipped, so a sweep never
        // competes with a live commit for the same placeholder.
        foreach (var item in pending.Where(c => TryClaimImport(c.Id)))
        {
            // A placeholder counts as landed only when its resolved path exists on disk.
            bool landed = item.Path is not null && File.Exists(item.Path);
            SettledImport? earlier = SettledOutcome(item.Id);
            // An earlier failed outcome is reapplied whether or not a file is present; an earlier
            // success is reapplied only when the file is actually there.
            if (earlier is not null && (!earlier.Landed || landed))
            {
                // The settle already landed (or definitively failed): its
                // outcome is reapplied rather than stamped "Import interrupted".
                reapply[item.Id] = earlier;
            }
            else if (landed)
            {
                // The settle job owns its claim from here and releases it itself, so this id stays
                // out of the release loop below.
                StartSettleJob(session, item.Id, item.Type, item.Path!);
            }
            else
            {
                interrupted.Add(item.Id);
            }
        }
        // Every claimed id here went to a settle job, which releases its own claim, so nothing
        // remains to apply or release.
        if (reapply.Count == 0 && interrupted.Count == 0) return;

        try
        {
        ProjectHub.RunSerialized(() =>
        {
            lock (_sessionLock)
            {
                // Only entries still pending are touched; an entry settled by a concurrent job
                // since the snapshot keeps its newer state.
                foreach (MediaManifestEntry entry in session.Manifest.Entries.Where(IsPendingImport))
                {
                    if (reapply.TryGetValue(entry.Id, out SettledImport? outcome))
                        outcome.Apply(entry);
                    else if (interrupted.Contains(entry.Id))
                        entry.GenerationStatus = ImportInterruptedStatus;
                }
                session.MarkDirty();
                TrySave(session);
            }
        });
        }
        finally
        {
            // Runs even when the serialized pass throws, so reapplied and interrupted ids never
            // stay claimed and block a later sweep.
            foreach (string id in reapply.Keys.Concat(interrupted))
                ReleaseImport(id);
        }
    }

    private static bool IsPendingImport(MediaManifestEntry entry) =>
        entry.ImportInput is not null && entry.GenerationStatus == ImportDownloadingStatus;

    /// <summary>True while the queued import for this placeholder is still fetching.</summary>
    public static bool IsImportRunning(string mediaRef)
    {
        lock (_genLock)
            return _runningImports.Contains(mediaRef);
    }

    /// <summary>
    /// Claims an import id for a new download/probe job at submit time, so a
    /// second job for the same placeholder is rejected while one is in flight.
    /// </summary>
    private static bool TryClaimImport(string id)
    {
        lock (_genLock)
            return _runningImports.Add(id);
    }

    private static void ReleaseImport(string id)
    {
        lock (_genLock)
            _runningImports.Remove(id);
    }

    private static SettledImport? SettledOutcome(string id)
    {
        lock (_genLock)
            return _settledImports.GetValueOrDefault(id);
    }

    private static void RecordSettled(string id, bool landed, Action<MediaManifestEntry> apply)
    {
        lock (_genLock)
            _settledImports[id] = new SettledImport(landed, apply);
    }

    private static void StartFetchJob(
        ProjectSession captured, string id, ClipType type, string relativePath,
        string stagingDirectory, Func<string, CancellationToken, Task> fetch,
        MediaManifestEntry? knownMetadata)
    {
        CancellationToken token = RegisterGenerationCancel(id);
        // The fetch writes to a file inside the staging directory, which is created just before
        // the fetch starts.
        string partialPath = ToolExecutor.ImportPartialPath(stagingDirectory);
        _ = Task.Run(async () =>
        {
            try
            {
                Directory.CreateDirectory(stagingDirectory);
                await fetch(partialPath, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();

                // Fetched downloads are probed only after they complete; copy imports reuse the
                // metadata probed at queue time.
                MediaManifestEntry supplied = knownMetadata ?? ProbeCompleteFile(type, partialPath, relativePath);
                // Type, duration, size, fps and audio are taken from the probe for the ready
                // outcome.
                MediaManifestEntry metadata = new()
                {
                    Type = type,
                    Duration = supplied.Duration,
                    SourceWidth = supplied.SourceWidth,
                    SourceHeight = supplied.SourceHeight,
                    SourceFps = supplied.SourceFps,
                    HasAudio = supplied.HasAudio,
                };
                // The fetched file is moved from staging to the placeholder's media path in the package.
                File.Move(partialPath, Path.Combine(captured.PackagePath!, relativePath));

                // Commit only while this exact project package remains active/open.
                // A disconnect, app restart, or package switch must not orphan a
                // finished download or repair an unrelated later package.
                Action<MediaManifestEntry> apply = ReadyOutcome(metadata);
                // Applied outcomes are remembered so a later interrupted-import sweep can reapply
                // them instead of stamping the placeholder interrupted.
                var result = CommitImport(captured, id, null, apply);
                if (result == ImportCommit.Applied)
                    RecordSettled(id, true, apply);
                TryDeleteDirectory(stagingDirectory);
            }
            catch (Exception ex)
            {
                TryDeleteDirectory(stagingDirectory);
                FailImport(captured, id, token, ex);
            }
            finally
            {
                // Releasing in finally frees the placeholder for a later sweep whether the job
                // landed, failed or was cancelled.
                ReleaseImport(id);
                UnregisterGenerationCancel(id);
            }
        });
    }

    /// <summary>
    /// Adopts and verifies a pre-existing placeholder file (the startup sweep's
    /// crash recovery). A probe failure marks the placeholder failed.
    /// Registered in the shared running set so a second sweep can't start a
    /// competing commit; the commit takes the same serialized path as the
    /// download job.
    /// </summary>
    private static void StartSettleJob(ProjectSession session, string id, ClipType type, string path)
    {
        CancellationToken token = RegisterGenerationCancel(id);
        _ = Task.Run(() =>
        {
            try
            {
                // A probe that throws is routed to FailImport, so the placeholder never stays
                // "downloading" after a recovery attempt.
                Action<MediaManifestEntry> apply = ReadyOutcome(ProbeImported(type, path));
                if (CommitImport(session, id, null, apply) == ImportCommit.Applied)
                    RecordSettled(id, true, apply);
            }
            catch (Exception ex)
            {
                // The probe runs off every RunSerialized closure; this marks
                // the same terminal placeholder state a normal import failure
                // would, rather than leaving "downloading" forever.
                FailImport(session, id, token, ex);
            }
            finally
            {
                ReleaseImport(id);
                UnregisterGenerationCancel(id);
            }
        });
    }

    private static void FailImport(ProjectSession captured, string id,
                                   CancellationToken token, Exception ex)
    {
        // A cancelled token overrides the exception text, so any failure after cancellation reads
        // "failed: Cancelled".
        string reason = token.IsCancellationRequested
            ? "Cancelled"
            : ImportFailureReason(ex);
        // Only applied failures are recorded, so a placeholder that is gone leaves no settled
        // outcome behind.
        Action<MediaManifestEntry> apply = entry => entry.GenerationStatus = "failed: " + reason;
        try
        {
            if (CommitImport(captured, id, null, apply) == ImportCommit.Applied)
                RecordSettled(id, false, apply);
        }
        catch
        {
            // The background job cannot report the failure anywhere better
            // than the placeholder it created; if persisting the failed
            // status itself fails, leave the placeholder and let a later
            // interrupted-import sweep settle it.
        }
    }

    private static ImportCommit CommitImport(
        ProjectSession captured, string id, string? expectedPackage,
        Action<MediaManifestEntry> apply)
    {
        return ProjectHub.RunSerialized(() =>
        {
            lock (_sessionLock)
            {
                ProjectSession? active = ProjectHub.ActiveSession;
                ProjectSession session;
                // The captured session is preferred; a different session object on the same
                // package is used next, so a reopened project still receives the result.
                if (ReferenceEquals(active, captured)) session = captured;
                else if (active is not null && PathEquals(active.PackagePath, captured.PackagePath)) session = active;
                else if (captured.PackagePath is { } recoveryPath && Directory.Exists(recoveryPath))
                {
                    // The package is no longer the active session: reopen it
                    // rather than marking a completed download failed.
                    session = ProjectSession.Open(recoveryPath);
                }
                else return ImportCommit.Gone;

                // Only StartImportSettle passes the package it moved the file into; the others pass null.
                if (expectedPackage is not null && !PathEquals(session.PackagePath, expectedPackage))
                    return ImportCommit.Moved;

                MediaManifestEntry? entry =
                    session.Manifest.Entries.FirstOrDefault(e => e.Id == id);
                // A placeholder the user deleted meanwhile yields Gone, and nothing is written.
                if (entry is null) return ImportCommit.Gone;

                apply(entry);
                session.MarkDirty();
                TrySave(session);
                return ImportCommit.Applied;
            }
        });
    }

    private static Action<MediaManifestEntry> ReadyOutcome(MediaManifestEntry metadata) =>
        entry =>
        {
            CopyProbedMetadata(metadata, entry);
            // Clearing both the status and the import input removes the entry from
            // IsPendingImport, so later sweeps skip it.
            entry.GenerationStatus = null;
            entry.ImportInput = null;
        };

    private static MediaManifestEntry ProbeImported(ClipType type, string path)
    {
        var metadata = new MediaManifestEntry { Type = type };
        ValidateAndProbeImportedMediaMetadata(metadata, path);
        return metadata;
    }

    private static void TrySave(ProjectSession session)
    {
        // Only IO and permission errors are swallowed; any other exception from Save still
        // propagates to the caller.
        try { session.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void CopyProbedMetadata(MediaManifestEntry probed, MediaManifestEntry entry)
    {
        entry.Duration = probed.Duration;
        entry.SourceWidth = probed.SourceWidth;
        entry.SourceHeight = probed.SourceHeight;
        entry.SourceFps = probed.SourceFps;
        entry.HasAudio = probed.HasAudio;
    }

    /// <summary>
    /// Converts an import failure's exception into a short, user-facing status
    /// reason: the (unwrapped) exception message, or its type name when empty.
    /// </summary>
    private static string ImportFailureReason(Exception ex)
    {
        // Only the first inner exception of an AggregateException is reported; an empty message
        // falls back to the outer exception's type name.
        Exception root = ex is AggregateException { InnerException: { } inner } ? inner : ex;
        string message = root.Message.Trim();
        return string.IsNullOrEmpty(message) ? ex.GetType().Name : message;
    }

    private static Task<RemoteDownloadResult> DownloadImportAsync(Uri uri, string destination, CancellationToken token) =>
        ImportDownloadOverride is { } downloader
            ? downloader(uri, destination, token)
            : RemoteMediaDownloader.DownloadAsync(
                ImportHttpClient, uri, destination, RemoteImportMaxBytes, token);

    /// <summary>
    /// Copies the source file into the staging destination for a queued copy-import.
    /// </summary>
    private static async Task CopyImportAsync(string source, string destination, CancellationToken token)
    {
        // FileMode.CreateNew makes the copy fail rather than overwrite an existing staging file.
        using (FileStream input = new(source, FileMode.Open, FileAccess.Read,
            FileShare.Read, 1048576, FileOptions.SequentialScan | FileOptions.Asynchronous))
        using (FileStream output = new(destination, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, 1048576, FileOptions.SequentialScan | FileOptions.Asynchronous))
        {
            await input.CopyToAsync(output, 1048576, token).ConfigureAwait(false);
            await output.FlushAsync(token).ConfigureAwait(false);
        }
    }

    private static Uri ValidateImportUrl(string url)
    {
        // Only absolute https URLs pass; a plain http URL, a relative path or another scheme is
        // rejected.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException($"import_media source.url must be an absolute HTTPS URL: {url}");

        // No credentials may be embedded in the URL.
        if (!string.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidOperationException("import_media source.url must not embed credentials");

        return uri;
    }

    private static JsonObject ReadyImportResponse(MediaManifestEntry entry)
    {
        JsonObject obj = JsonSerializer.SerializeToNode(entry, JsonOptions.ForProject)!.AsObject();
        obj["mediaRef"] = entry.Id;
        obj["status"] = "ready";
        return obj;
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
    }
}
