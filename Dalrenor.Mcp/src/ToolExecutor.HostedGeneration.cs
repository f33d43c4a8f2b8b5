/*
 * Runs hosted generation jobs from start to finish. Before anything is submitted, a job is saved
 * in the PendingGenerations store and its manifest entry is moved to a generating status. The job
 * is then submitted through the image or media client, and the result is folded back into the
 * store. The caller then waits until the shared watcher, or a cancel or failure path, calls
 * CompleteHostedSettlement for that placeholder. The watcher's callbacks and the cancel outcomes
 * write status back to the job's own project through WriteHostedStatus. The file also covers
 * resuming after restart, the one-time suspension notice, the cached image client and catalog,
 * project-wide id collection and the manage_project dispatch.
 */
using System.Buffers.Text;
using System.Text.Json.Nodes;
using System.Net.Http;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Media = Dalrenor.Media;
using Core = Dalrenor.Core;
using Dalrenor.Core.Generation;
using Dalrenor.Core.Account;
using Dalrenor.Environments;
using Dalrenor.Generation;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    /// <summary>Re-registers watchd recovery after restart, or fetches one placeholder now.</summary>
    public static object ResumeHostedGeneration(string? mediaRef)
    {
        // Runs before either branch, so the watcher is started even when the lookup below throws.
        StartHostedWatcher();
        if (!string.IsNullOrWhiteSpace(mediaRef))
        {
            var specificSession = GetSession();
            // Looks the placeholder up by exact id in the open session's manifest. A missing id is
            // an error rather than an empty result.
            var target = specificSession.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef)
                ?? throw new InvalidOperationException($"Media asset not found: {mediaRef}");
            var specificPath = specificSession.PackagePath ?? throw new InvalidOperationException("Open project has no package path.");
            // Picks the recovery path from the entry's kind. Images jobs and media jobs each have
            // their own recovery, and anything else goes to RetryGeneration. Each path returns
            // whether something was actually restored.
            var restored = IsImagesJob(target) ? TryRecoverImagesJob(specificSession, target, specificPath)
                : IsMediaJob(target) ? TryRecoverMediaJob(specificSession, target, specificPath)
                : RetryGeneration(mediaRef);
            if (!restored)
            {
                throw new InvalidOperationException("There is no pending generation to resume.");
            }
            // Describe can return null, so the reported phase falls back to "pending" and the
            // reason to null.
            var entryState = GenerationEntryGuard.Describe(target, PhaseFor);
            return new Dictionary<string, object?>
            {
                ["status"] = "resumed", ["mediaRef"] = mediaRef,
                ["generationPhase"] = entryState?.Phase ?? "pending",
                ["generationReason"] = entryState?.Reason,
                ["jobId"] = target.GenerationInput?.BackendJobId,
            };
        }
        // Signed-out callers pass an empty account id, and that empty id is what the store filters
        // on.
        var accountId = HostedRuntime.Session?.UserId ?? "";
        // Without a mediaRef, no manifest is touched. The store's active jobs for this build
        // environment and account are reported instead, and projectPath tells the caller which
        // package each job belongs to.
        var jobs = PendingGenerations.Active(DalrenorEnvironments.Name(HostedEndpoints.BuildEnvironment), accountId).Select(job =>
            new Dictionary<string, object?>
            {
                ["mediaRef"] = job.PlaceholderId,
                ["generationPhase"] = job.Phase,
                ["jobId"] = job.JobId,
                ["projectPath"] = job.ProjectPath,
            }).ToList();
        return new Dictionary<string, object?> { ["status"] = "resumed", ["jobs"] = jobs };
    }

    /// <summary>
    /// Returns only the message text of the notices PendingGenerations.TakeNotices hands back.
    /// </summary>
    public static IReadOnlyList<string> TakeHostedNotices() =>
        PendingGenerations.TakeNotices().Select(notice => notice.Message).ToList();

    /// <summary>Returns true when the store read failed but watchd already owns the job.</summary>
    private static bool HostedTransportDeferred(ProjectSession session, string placeholderId, Exception exception)
    {
        // Only "still working" and "suspended" transport errors can be deferred. Any other
        // exception returns false, so the caller handles it as a real failure.
        if (!HostedStatusReads.IsStillWorking(exception) && !HostedStatusReads.IsSuspended(exception))
        {
            return false;
        }
        // The check runs in the serialized project lane. It defers only while the placeholder
        // still exists and is an images or media job, since those are the kinds the store and
        // watcher track.
        return ProjectHub.RunSerialized(() =>
        {
            var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == placeholderId);
            return entry != null && (IsImagesJob(entry) || IsMediaJob(entry));
        });
    }

    private static Dictionary<string, object?>? AlreadyOpenQuote(string quoteId)
    {
        // Looks for an open job for this account and quote. Null lets the caller go on with a
        // fresh submission.
        var open = PendingGenerations.FindOpenByQuote(HostedRuntime.Session?.UserId ?? "", quoteId);
        if (open == null)
        {
            return null;
        }
        EnsureHostedWatcher();
        // Instead of submitting the same quote again, returns an accepted response that points at
        // the placeholder already in flight and tells the user to resume it.
        var accepted = GenerationAccepted(open.PlaceholderId, $"That quote is already {open.Phase}. " +
                              $"Resume it instead of starting another. Placeholder asset ID: {open.PlaceholderId}.",
                          null);
        accepted["generationPhase"] = open.Phase;
        // jobId is added only once the backend has assigned one. A submission that is not yet
        // confirmed has an empty JobId.
        if (!string.IsNullOrEmpty(open.JobId))
        {
            accepted["jobId"] = open.JobId;
        }
        return accepted;
    }

    private static async Task EnqueueAndWaitAsync(ProjectSession session, string placeholderId,
        string kind, string outputType, CancellationToken token)
    {
        // Persist before submit so submit_timeout or a crash can recover the
        // same request instead of inventing a second backend job.
        RememberHostedJob(session, placeholderId, kind, outputType, submitInFlight: true);
        // The watcher is ensured before submitting, so it can adopt the stored job even if this
        // task never reaches the wait below.
        EnsureHostedWatcher();
        try
        {
            // Re-reads the job from the store. RememberHostedJob stores nothing when the entry or
            // its GenerationInput is missing, so null here means there is nothing to submit.
            var job = PendingGenerations.FindByPlaceholder(placeholderId);
            if (job == null)
            {
                return;
            }
            var observation = await SubmitHostedJobAsync(job, token).ConfigureAwait(false);
            // Folds the submit result into the stored job and clears SubmitInFlight. The previous
            // JobId, URLs and cost are kept whenever the observation lacks them.
            PendingGenerations.Update(placeholderId, current =>
            {
                current.SubmitInFlight = false;
                if (!string.IsNullOrEmpty(observation.JobId))
                {
                    current.JobId = observation.JobId;
                }
                if (observation.ResultUrls is { Count: > 0 })
                {
                    current.ResultUrls = observation.ResultUrls.ToList();
                }
                if (observation.CostCredits is long cost)
                {
                    current.CostCredits = cost;
                }
                // Failed records phase "failed" with the server's reason. StillWorking overwrites
                // the phase only when the server reported one. Other kinds leave the phase as it
                // was.
                if (observation.Kind == HostedWatchKind.Failed)
                {
                    current.Phase = "failed";
                    current.ServerReason = observation.Reason;
                }
                else if (observation.Kind == HostedWatchKind.StillWorking)
                {
                    if (!string.IsNullOrEmpty(observation.Phase))
                    {
                        current.Phase = observation.Phase;
                    }
                }
            });

            // On suspension, this returns without writing status or completing settlement.
            // NoteSuspendedOnce writes the suspension status to the account's active jobs.
            if (observation.Kind == HostedWatchKind.Suspended)
            {
                NoteSuspendedOnce();
                return;
            }
            // On failure, the manifest status is written first and then any waiter on this
            // placeholder is released.
            if (observation.Kind == HostedWatchKind.Failed)
            {
                WriteHostedStatus(job, "failed: " + (observation.Reason ?? "The server refused the generation."),
                    observation.JobId, null);
                CompleteHostedSettlement(placeholderId);
                return;
            }

            // The watcher may be null when the signed-in account is suspended, hence the
            // null-conditional call. A server Retry-After is passed on so the next poll waits at
            // least that long.
            var watcher = EnsureHostedWatcher();
            if (observation.RetryAfter is { } serverWait)
            {
                watcher?.HonorRetryAfter(serverWait);
            }
            // Completes when CompleteHostedSettlement runs for this placeholder, or throws when
            // the token is canceled.
            await WaitForHostedSettlement(placeholderId, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The dispatcher went away (app close or crash). Keep the store's
            // job intact. The gateway idempotency key lets the next start dedupe.
            PendingGenerations.Update(placeholderId, current => current.SubmitInFlight = false);
            // The caller's token is already canceled here, so the cancel is sent from this helper.
            // Errors inside it are logged, not rethrown.
            await FinishHostedCancelAsync(session, placeholderId).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Within the serialized lane, promotes the entry's status, saves the manifest and builds the
    /// store record from the entry's GenerationInput. The store upsert happens after the lane
    /// returns.
    /// </summary>
    private static void RememberHostedJob(ProjectSession session, string placeholderId, string kind,
        string outputType, bool submitInFlight = false)
    {
        HostedPendingJob? job = null;
        ProjectHub.RunSerialized(() =>
        {
            var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == placeholderId);
            var input = entry?.GenerationInput;
            // With no entry or no GenerationInput, job stays null and nothing is stored.
            if (entry == null || input == null)
            {
                return;
            }
            // Only an empty or "preparing" status is moved to "generating". States such as
            // rendering or recovering are kept, so calling this again does not move the phase
            // backwards.
            if (string.IsNullOrEmpty(entry.GenerationStatus) || entry.GenerationStatus == "preparing")
            {
                ApplyGenerationPlaceholderStatus(entry, "generating",
                    input.BackendJobId, input.ResultUrls);
            }
            GenerationEntryGuard.Touch(entry);
            session.MarkDirty();
            // The manifest is saved before the store is written, so the placeholder is on disk by
            // the time the store refers to it.
            session.Save();

            job = new HostedPendingJob
            {
                Environment = DalrenorEnvironments.Name(HostedEndpoints.BuildEnvironment),
                AccountId = HostedRuntime.Session?.UserId ?? "",
                DeviceId = HostedDeviceId.GetOrCreate(Path.Combine(
                    Path.GetDirectoryName(PendingGenerations.Path)!, "hosted-device-id")),
                ProjectPath = session.PackagePath ?? "",
                PlaceholderId = placeholderId,
                JobId = input.BackendJobId,
                QuoteId = input.QuoteId,
                SubmitKey = input.SubmitKey,
                Kind = kind,
                OutputType = outputType,
                Phase = PhaseFor(entry.GenerationStatus),
                Name = entry.Name,
                ResultUrls = input.ResultUrls,
                CancelRequested = input.CancelRequested ?? false,
                CantCancel = entry.GenerationStatus == "Rendering — can't cancel",
                SubmitInFlight = submitInFlight,
                CreatedAt = input.CreatedAt ?? DateTimeOffset.UtcNow,
                UpdatedAt = DateTimeOffset.UtcNow,
            };
        });
        if (job != null)
        {
            PendingGenerations.Upsert(job);
        }
    }

    /// <summary>
    /// Maps manifest status strings to store phases. For example, "Rendering — can't cancel" gives
    /// "rendering", "recovering" gives "recovering", and "generating" or null gives "pending".
    /// </summary>
    private static string PhaseFor(string? status) => status switch
    {
        "rendering" or "Rendering — can't cancel" => "rendering",
        ImportDownloadingStatus or "recovering" => "recovering",
        _ => "pending"
    };

    private static HostedJobWatcher? EnsureHostedWatcher()
    {
        var account = HostedRuntime.Session?.UserId;
        // A signed-out session gets a watcher under the literal account "unsigned". That account
        // is never treated as suspended here.
        if (string.IsNullOrWhiteSpace(account))
        {
            account = "unsigned";
        }
        // A suspended signed-in account gets no watcher, and callers receive null.
        if (PendingGenerations!.IsSuspended(account) && account != "unsigned")
        {
            return null;
        }
        var environment = DalrenorEnvironments.Name(HostedEndpoints.BuildEnvironment);
        // The registry is keyed by account and environment, and the lambda supplies the watcher it
        // registers for that pair. Its callbacks route settlement, phase changes and suspension
        // back into this class.
        var watcher = HostedWatcherRegistry.Shared.Ensure(account, environment, () =>
            new HostedJobWatcher(PendingGenerations,
                new GatewayHostedTransport(), environment, account)
            {
                OnSettled = SettleHostedAsync,
                OnPhase = (job, phase) =>
                {
                    // Re-reads the store instead of trusting the watcher's copy. This way a
                    // CantCancel set by a cancel response after the watcher's snapshot still shows
                    // the fixed "can't cancel" text.
                    var current = PendingGenerations.FindByPlaceholder(job.PlaceholderId) ?? job;
                    var display = current.CantCancel
                        ? "Rendering — can't cancel"
                        : HostedJobPhases.ManifestStatus(phase, false);
                    WriteHostedStatus(current, display, current.JobId, null);
                },
                OnSuspended = _ => NoteSuspendedOnce(),
            });
        // Wake runs on every call, so callers also nudge an existing watcher and not only a new
        // one.
        watcher.Wake();
        return watcher;
    }

    /// <summary>Mutates the fresh manifest entry.</summary>
    private static void RememberCharge(ProjectSession session, string placeholderId, long? cost)
    {
        // A null cost is a no-op.
        if (cost is not { } credits)
        {
            return;
        }
        ProjectHub.RunSerialized(() =>
        {
            var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == placeholderId);
            if (entry?.GenerationInput == null)
            {
                return;
            }
            // Clamps to int range. For example, 3,000,000,000 credits is stored as 2,147,483,647.
            // This method neither marks the session dirty nor saves it.
            entry.GenerationInput.ChargedCredits = (int)Math.Min(credits, int.MaxValue);
        });
    }

    /// <summary>Background callbacks must not displace a different active project.</summary>
    private static ProjectSession? OpenHostedSession(string? projectPath)
    {
        var active = ProjectHub.ActiveSession;
        // Reuses the active session only when its package path matches the job's, so writes land
        // in the project already open.
        if (active?.PackagePath is { } activePath && PathEquals(activePath, projectPath))
        {
            return active;
        }
        try
        {
            // Any other project is opened as its own session. IO, invalid-state and access errors
            // return null, so the background write is skipped instead of throwing.
            return ProjectSession.Open(projectPath!);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void WriteHostedStatus(HostedPendingJob job, string status, string? jobId,
        IReadOnlyList<string>? urls)
    {
        // Writes into the project named in the job, not necessarily the active one. Nothing is
        // written when that project cannot be opened.
        var session = OpenHostedSession(job.ProjectPath);
        if (session == null)
        {
            return;
        }
        UpdatePlaceholderStatus(session, job.PlaceholderId, status, jobId, urls?.ToList());
    }

    /// <summary>Applies a cancel response through the same lane as watcher writes.</summary>
    private static async Task FinishHostedCancelAsync(ProjectSession session, string placeholderId)
    {
        var job = PendingGenerations.FindByPlaceholder(placeholderId);
        if (job == null)
        {
            return;
        }
        try
        {
            // CancellationToken.None is used because this runs after the caller's token is
            // canceled. Any failure, including a missing client, is only logged as a warning.
            var result = await CancelHostedAsync(job, CancellationToken.None).ConfigureAwait(false);
            await ApplyCancelResultAsync(job, result).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Core.Observability.Logger.Warn("MCP", "Hosted cancel failed: " + exception.Message);
        }
    }

    private static async Task ApplyCancelResultAsync(HostedPendingJob job, HostedCancelResult result)
    {
        // Any outcome string not listed below leaves the store and manifest untouched.
        switch (result.Outcome)
        {
            case "suspended":
                NoteSuspendedOnce();
                break;
            case "already_rendering":
                // Still one live job. Do not remove, quote, or offer another
                // generation for the same placeholder.
                PendingGenerations.Update(job.PlaceholderId, current =>
                {
                    current.CancelRequested = false;
                    current.CantCancel = true;
                    current.Phase = "rendering";
                    if (!string.IsNullOrEmpty(result.Observation.JobId))
                    {
                        current.JobId = result.Observation.JobId;
                    }
                });
                WriteHostedStatus(job, "Rendering — can't cancel", result.Observation.JobId ?? job.JobId, null);
                break;
            // The cancel came too late and the result exists. The job is marked recovering, the
            // old URLs are kept if the response had none, and it is settled through the same
            // handler the watcher uses, with the freshest store record.
            case "succeeded":
                PendingGenerations.Update(job.PlaceholderId, current =>
                {
                    current.CancelRequested = false;
                    current.ResultUrls = result.Observation.ResultUrls is { Count: > 0 } cancelUrls
                        ? cancelUrls.ToList()
                        : current.ResultUrls;
                    current.Phase = "recovering";
                    if (!string.IsNullOrEmpty(result.Observation.JobId))
                    {
                        current.JobId = result.Observation.JobId;
                    }
                });
                var latest = PendingGenerations.FindByPlaceholder(job.PlaceholderId) ?? job;
                await SettleHostedAsync(latest,
                    result.Observation, CancellationToken.None).ConfigureAwait(false);
                break;
            // Both outcomes end in phase "failed". A canceled job gets a fixed reason, and a
            // failed one gets the server's reason or a default.
            case "canceled":
            case "failed":
                var reason = result.Outcome == "canceled"
                    ? "Cancellation requested"
                    : result.Observation.Reason ?? "The server said this generation failed.";
                PendingGenerations.Update(job.PlaceholderId, current =>
                {
                    current.Phase = "failed";
                    current.ServerReason = reason;
                    current.CancelRequested = false;
                });
                WriteHostedStatus(job, "failed: " + reason, result.Observation.JobId ?? job.JobId, null);
                CompleteHostedSettlement(job.PlaceholderId);
                break;
        }
    }

    /// <summary>Uses job_id after confirmation; submit_key names only an
    /// unconfirmed submission.</summary>
    private static async Task<HostedCancelResult> CancelHostedAsync(HostedPendingJob job,
        CancellationToken cancellationToken)
    {
        // Image jobs use the image client and all other kinds use the media client. A missing
        // client throws.
        if (job.Kind == "image")
        {
            var client = TryGetImageClient() ?? throw new InvalidOperationException(GenerationUnavailableMessage());
            // A confirmed job is canceled by JobId. Failing that, an unconfirmed submission is
            // canceled by quote plus the submit key parsed as a Guid.
            if (!string.IsNullOrEmpty(job.JobId))
            {
                return await client.CancelJobAsync(job.JobId!, cancellationToken).ConfigureAwait(false);
            }
            if (!string.IsNullOrEmpty(job.QuoteId) && Guid.TryParse(job.SubmitKey, out var key))
            {
                return await client.CancelSubmissionAsync(job.QuoteId!, key, cancellationToken).ConfigureAwait(false);
            }
        }
        else
        {
            var client = TryGetMediaClient() ?? throw new InvalidOperationException(GenerationUnavailableMessage());
            if (!string.IsNullOrEmpty(job.JobId))
            {
                return await client.CancelJobAsync(job.JobId!, cancellationToken).ConfigureAwait(false);
            }
            if (!string.IsNullOrEmpty(job.QuoteId) && Guid.TryParse(job.SubmitKey, out var key))
            {
                return await client.CancelSubmissionAsync(job.QuoteId!, key, cancellationToken).ConfigureAwait(false);
            }
        }
        // With neither a JobId nor a usable quote and key, a "still working" result is returned,
        // so nothing is applied as final.
        return HostedCancelResult.TransportStillWorking();
    }

    private static void NoteSuspendedOnce()
    {
        // Only the caller that flips the flag from 0 to 1 goes on. Later calls return at once
        // while the flag stays 1.
        if (Interlocked.Exchange(ref _suspensionNoted, 1) != 0)
        {
            return;
        }
        var suspendedAccount = HostedRuntime.Session?.UserId ?? "";
        if (suspendedAccount.Length > 0)
        {
            PendingGenerations!.Suspend(suspendedAccount);
        }
        // The notice is added even for a signed-out session. Only a non-empty account is marked
        // suspended and has its jobs' statuses rewritten.
        PendingGenerations!.AddNotice("suspended", "This account is suspended. Hosted generation is off.");
        // Every open project that has a pending job — not only the active one.
        if (suspendedAccount.Length == 0)
        {
            return;
        }
        foreach (var job in PendingGenerations.Active(
                     DalrenorEnvironments.Name(HostedEndpoints.BuildEnvironment), suspendedAccount))
        {
            // Writes the suspension message into each active job's own project, not only the
            // active one.
            WriteHostedStatus(job, "This account is suspended. Hosted generation is off.", job.JobId, null);
        }
    }

    /// <summary>Subscribes before the process-wide watcher can settle that job.</summary>
    private static Task WaitForHostedSettlement(string placeholderId, CancellationToken token)
    {
        // Checks _hostedDone both before and after registering the source.
        // CompleteHostedSettlement sets the done flag before it looks for a source, so a
        // completion that lands between these steps is still seen by the second check.
        if (_hostedDone.ContainsKey(placeholderId))
        {
            return Task.CompletedTask;
        }
        // RunContinuationsAsynchronously keeps TrySetResult from running this waiter's
        // continuation inline on the completing thread.
        var source = _hostedSettled.GetOrAdd(placeholderId,
            _ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
        return _hostedDone.ContainsKey(placeholderId)
            ? Task.CompletedTask
            : source.Task.WaitAsync(token);
    }

    /// <summary>Marks nested settlements done after their local state has been written.</summary>
    private static void CompleteHostedSettlement(string placeholderId)
    {
        // The done flag is set first, so a waiter that registers after this point returns
        // immediately even though no source existed yet.
        _hostedDone[placeholderId] = 1;
        if (_hostedSettled.TryGetValue(placeholderId, out var source))
        {
            source.TrySetResult();
        }
    }

    private static void AddHostedGenerationFields(Dictionary<string, object?> asset,
        MediaManifestEntry entry)
    {
        // Nothing is added when Describe returns null. The reason and jobId are added only when
        // they are non-empty.
        var state = GenerationEntryGuard.Describe(entry, PhaseFor);
        if (state is not (var phase, var reason))
        {
            return;
        }
        asset["generationPhase"] = phase;
        if (!string.IsNullOrEmpty(reason))
        {
            asset["generationReason"] = reason;
        }
        var jobId = entry.GenerationInput?.BackendJobId;
        if (jobId is { Length: > 0 })
        {
            asset["jobId"] = jobId;
        }
    }
    /// <summary>
    /// Anything other than "audio" or "image" maps to video, including unknown strings.
    /// </summary>
    private static ClipType ParseOutputType(string outputType) => outputType switch
    {
        "audio" => ClipType.audio, "image" => ClipType.image, _ => ClipType.video
    };

    /// <summary>Uses the store-owned submit key.</summary>
    private static async Task<HostedJobObservation> SubmitHostedJobAsync(HostedPendingJob job,
        CancellationToken cancellationToken)
    {
        // A missing quote or an unparsable submit key yields a Failed observation, which
        // EnqueueAndWaitAsync records as a failed status.
        if (string.IsNullOrWhiteSpace(job.QuoteId) || !Guid.TryParse(job.SubmitKey, out var key))
        {
            return HostedJobObservation.Failed("The saved submission is missing.");
        }
        if (job.Kind == "image")
        {
            var client = TryGetImageClient();
            // With no client configured, the result is "working" rather than failure, which leaves
            // the stored job in place for later.
            return client == null
                ? HostedJobObservation.Working()
                : await client.SubmitObservedAsync(job.QuoteId!, key, cancellationToken).ConfigureAwait(false);
        }
        var media = TryGetMediaClient();
        return media == null
            ? HostedJobObservation.Working()
            : await media.SubmitObservedAsync(job.QuoteId!, key, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a case-insensitive set of every id in the active session. It covers timelines,
    /// tracks, clips and the group and media ids they refer to, markers, transitions, manifest
    /// entries and folders, and multicam groups with their members. With no active session, the set
    /// is empty.
    /// </summary>
    internal static HashSet<string> CollectIdUniverse()
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var s = ProjectHub.ActiveSession;
        if (s == null) return ids;
        foreach (var tl in s.ProjectFile.Timelines)
        {
            Add(ids, tl.Id);
            foreach (var tr in tl.Tracks)
            {
                Add(ids, tr.Id);
                foreach (var c in tr.Clips)
                {
                    Add(ids, c.Id);
                    Add(ids, c.CaptionGroupId);
                    Add(ids, c.LinkGroupId);
                    Add(ids, c.MediaRef);
                    Add(ids, c.MulticamGroupId);
                }
            }
            foreach (var m in tl.Markers) Add(ids, m.Id);
            foreach (var t in tl.Transitions) Add(ids, t.Id);
        }
        foreach (var e in s.Manifest.Entries) Add(ids, e.Id);
        foreach (var f in s.Manifest.Folders) Add(ids, f.Id);
        if (s.ProjectFile.MulticamGroups is { } groups)
            foreach (var g in groups)
            {
                Add(ids, g.Id);
                foreach (var m in g.Members) Add(ids, m.Id);
            }
        return ids;
    }

    /// <summary>
    /// Null and empty ids are skipped.
    /// </summary>
    private static void Add(HashSet<string> ids, string? value)
    { if (!string.IsNullOrEmpty(value)) ids.Add(value); }

    // ── First-run recovery: open/create/list without an active session ──────

    private static object ManageProject(JsonObject? args)
    {
        var action = args?["action"]?.GetValue<string>()
            ?? throw new InvalidOperationException("manage_project requires an 'action'.");
        // Every key except "action" is deep-cloned into a new object. A JsonNode can have only one
        // parent, so the values cannot be attached to the new object while still held by args.
        var clean = new JsonObject();
        foreach (var kv in args!)
            if (kv.Key != "action") clean[kv.Key] = kv.Value?.DeepClone();

        return action switch
        {
            "list" => GetProjects(),
            "open" => OpenProject(clean),
            "create" => NewProject(clean),
            "close" => CloseProject(clean),
            _ => throw new InvalidOperationException($"Unknown project action '{action}'. Use one of: list, open, create, close.")
        };
    }

    // ── Image generation (hosted) ──────

    /// <summary>Test seam. Application code never sets this.</summary>
    public static HostedImageClient? ImageClientOverride { get; set; }

    /// <summary>
    /// The override counts as configured. Otherwise only the config's useHosted flag is read, so
    /// true here does not mean TryGetImageClient will find a gateway URL.
    /// </summary>
    public static bool IsHostedImagesConfigured()
    {
        if (ImageClientOverride != null)
        {
            return true;
        }
        bool hasKey = ReadGenerationConfig().useHosted;
        return hasKey;
    }

    public static HostedImageClient? TryGetImageClient()
    {
        if (ImageClientOverride != null)
        {
            return ImageClientOverride;
        }
        if (!ReadGenerationConfig().useHosted)
        {
            return null;
        }
        // A new client is built on each call. It is given a delegate, so the access token is read
        // from HostedRuntime each time the client calls it rather than captured now.
        var gateway = HostedEndpoints.ResolveGatewayUrl();
        return string.IsNullOrWhiteSpace(gateway)
            ? null
            : new HostedImageClient(gateway!, () => HostedRuntime.AccessToken);
    }

    public static HostedImageClient GetImageClient() =>
        TryGetImageClient() ?? throw new InvalidOperationException(
            "Hosted image generation needs a signed-in account and a gateway URL. " +
            "BYOK and demo generation do not use image quotes.");

    /// <summary>Used when sign-in changes; avoids showing models from another account.</summary>
    public static void ResetImageCatalog()
    {
        lock (_imageCatalogLock)
        {
            _imageCatalog = null;
            _imageCatalogAt = default;
            _imageCatalogIdentity = null;
        }
    }

    /// <summary>A quote is account and settings specific. Never reuse one after sign-in or config changes.</summary>
    public static void ResetImageQuotes()
    {
        lock (_imageQuoteLock)
        {
            _imageQuotes.Clear();
        }
    }

    public static async Task<HostedImageCatalog> GetImageCatalogAsync(CancellationToken cancellationToken = default)
    {
        // The cache identity combines the config fingerprint with the override's base URL. A
        // change to either misses the cache.
        var identity = ReadGenerationConfig().fingerprint + "|" + ImageClientOverride?.BaseUrl;
        lock (_imageCatalogLock)
        {
            // A cached catalog is reused for five minutes. For example, a call four minutes after
            // caching reuses it, while one at six minutes fetches again.
            if (_imageCatalog != null && _imageCatalogIdentity == identity &&
                DateTimeOffset.UtcNow - _imageCatalogAt < TimeSpan.FromMinutes(5))
            {
                return _imageCatalog;
            }
        }
        // The fetch runs outside the lock, so concurrent callers may each fetch.
        var catalog = await GetImageClient().GetCatalogAsync(cancellationToken).ConfigureAwait(false);
        var current = ReadGenerationConfig().fingerprint + "|" + ImageClientOverride?.BaseUrl;
        // If the identity changed during the fetch, this throws instead of caching or returning a
        // catalog loaded for the previous account.
        if (identity != current)
        {
            throw new InvalidOperationException("The account changed while loading models. Please try again.");
        }
        lock (_imageCatalogLock)
        {
            _imageCatalog = catalog;
            _imageCatalogAt = DateTimeOffset.UtcNow;
            _imageCatalogIdentity = identity;
        }
        return catalog;
    }
}
