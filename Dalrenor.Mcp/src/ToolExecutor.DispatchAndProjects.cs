/*
 * Routes MCP tool calls by name to their handlers and turns every outcome into a ToolCallResult
 * whose text is compact JSON, or "Error: …" on failure. The same code covers the project lifecycle
 * (listing, opening, creating and closing) and builds structural snapshots of a timeline.
 * ExecuteCore first rejects unknown argument keys, then expands short id refs into full ids
 * against the current id universe. It stores that pre-call universe in AlsoKnownIds so that
 * Success and ShortenOutgoing can shorten ids that the handler has since removed, and it clears
 * that state in a finally block. All project tools work on the single ProjectHub.ActiveSession,
 * which they replace or clear.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.Editing;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Core.Project;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Dalrenor.Generation;
using Dalrenor.Media;
using Dalrenor.Media.Audio;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    /// <summary>Runs an MCP tool, converting a thrown failure into an error result —
    /// in-app tool-loop parity with an external MCP client.</summary>
    private static ToolCallResult ExecuteCore(string name, JsonObject args)
    {
        // A null argument object becomes empty, so handlers that read keys such as args["name"]
        // get null instead of failing on a null object.
        args ??= new JsonObject();
        // The scope is opened before validation and disposed when the method returns, so it spans
        // the dispatch and the error path alike.
        using var agentEdit = ProjectSession.AgentEditScope(name);
        try
        {
            // Typo'd arg keys must fail loudly (MCP inputSchema additionalProperties:false) —
            // silent-default extraction made a single bad key swallow a whole batch.
            RejectUnknownArguments(name, args);
            // The id universe is collected before any handler mutates the session.
            var known = CollectIdUniverse();
            // Handlers only ever see full ids. The pre-call universe is kept in AlsoKnownIds so
            // that ids which exist only before the handler runs can still be shortened in its
            // response.
            args = ToolIdShortener.Expand(args, known); AlsoKnownIds.Value = known;
            // Most arms serialize the handler's object through Success. inspect_media and
            // inspect_timeline already return a ToolCallResult, so they only get id shortening. An
            // unknown name yields an error result instead of an exception.
            return name switch
            {
                "get_projects"     => Success(GetProjects()),
                "open_project"     => Success(OpenProject(args)),
                "new_project"      => Success(NewProject(args)),
                "close_project"    => Success(CloseProject(args)),
                "manage_project"   => Success(ManageProject(args)),
                "get_timeline"     => Success(GetTimeline(args)),
                "create_timeline"  => Success(CreateTimeline(args)),
                "set_active_timeline" => Success(SetActiveTimeline(args)),
                "set_project_settings" => Success(SetProjectSettings(args)),
                "set_timeline_marks"   => Success(SetTimelineMarks(args)),
                "get_media"        => Success(GetMedia(args)),
                "inspect_media"    => ShortenOutgoing(InspectMedia(args)),
                "import_media"     => Success(ImportMedia(args)),
                "relink_media"     => Success(RelinkMediaTool(args)),
                "search_media"     => Success(SearchMedia(args)),
                "manage_tracks"    => Success(ManageTracks(args)),
                "add_clips"        => Success(AddClips(args)),
                "insert_clips"     => Success(InsertClips(args)),
                "split_av_trim"    => Success(SplitAvTrimTool(args)),
                "move_clips"       => Success(MoveClips(args)),
                "remove_clips"     => Success(RemoveClips(args)),
                "restore_linked_audio" => Success(RestoreLinkedAudioTool(args)),
                "link_clips"       => Success(LinkClipsTool(args)),
                "unlink_clips"     => Success(UnlinkClipsTool(args)),
                "trim_clips"       => Success(TrimClipsTool(args)),
                "split_clips"      => Success(SplitClips(args)),
                "ripple_delete_ranges" => Success(RippleDeleteRanges(args)),
                "set_clip_properties"  => Success(SetClipProperties(args)),
                "copy_clip_attributes" => Success(CopyClipAttributesTool(args)),
                "undo" => Success(Undo()),
                "redo" => Success(Redo()),
                "apply_color"      => Success(ApplyColorTool(args)),
                "apply_effect"     => Success(ApplyEffectTool(args)),
                "list_effects"     => Success(ListEffects()),
                "set_keyframes"    => Success(SetKeyframesTool(args)),
                "add_transition"    => Success(AddTransitionTool(args)),
                "list_transitions"  => Success(ListTransitionsTool(args)),
                "update_transition" => Success(UpdateTransitionTool(args)),
                "remove_transition" => Success(RemoveTransitionTool(args)),
                "add_marker"       => Success(AddMarker(args)),
                "list_markers"     => Success(ListMarkers(args)),
                "update_marker"    => Success(UpdateMarker(args)),
                "remove_marker"    => Success(RemoveMarker(args)),
                "add_texts"        => Success(AddTextsTool(args)),
                "update_text"      => Success(UpdateTextTool(args)),
                "list_fonts"       => Success(ListFonts()),
                "get_transcript"   => Success(GetTranscript(args)),
                "remove_words"     => Success(RemoveWords(args)),
                "add_captions"     => Success(AddCaptions(args)),
                "inspect_timeline" => ShortenOutgoing(InspectTimeline(args)),
                "apply_layout"     => Success(ApplyLayout(args)),
                "inspect_audio"    => Success(InspectAudio(args)),
                "inspect_color"    => Success(InspectColor(args)),
                "detect_beats"     => Success(DetectBeats(args)),
                "detect_shot_cuts" => Success(DetectShotCuts(args)),
                "detect_audio_moments" => Success(DetectAudioMoments(args)),
                "find_similar_frames" => Success(FindSimilarFrames(args)),
                "remove_silence"   => Success(RemoveSilenceTool(args)),
                "sync_clips"       => Success(SyncClips(args)),
                "list_models"      => Success(ListModels(args)),
                "get_credit_balance" => Success(GetCreditBalance()),
                "upscale_media"    => Success(UpscaleMedia(args)),
                "generate_video"   => Success(GenerateVideo(args)),
                "generate_image"   => Success(GenerateImage(args)),
                "quote_image"      => Success(QuoteImage(args)),
                "edit_image"        => Success(SubmitImageJob(args, "edit_image")),
                "quote_media"      => Success(QuoteMedia(args)),
                "resume_generation" => Success(ResumeHostedGeneration(args["mediaRef"]?.GetValue<string>())),
                "cancel_generation" => Success(CancelGenerationTool(args)),
                "generate_audio"   => Success(GenerateAudio(args)),
                "generate_google"  => Success(GenerateGoogle(args)),
                "export_project"   => Success(ExportProject(args)),
                "export_frame"     => Success(ExportFrame(args)),
                "manage_exports"   => Success(ManageExports(args)),
                "validate_timeline" => Success(ValidateTimeline(args)),
                "suggest_crop"      => Success(SuggestCrop(args)),
                "denoise_audio"    => Success(DenoiseAudio(args)),
                "duck_audio"       => Success(DuckAudio(args)),
                "organize_media"   => Success(OrganizeMedia(args)),
                "apply_style"       => Success(ApplyStyle(args)),
                "save_text_style"   => Success(SaveTextStyle(args)),
                "list_text_styles"  => Success(ListTextStyles(args)),
                "remove_text_style" => Success(RemoveTextStyle(args)),
                "save_export_preset" => Success(SaveExportPreset(args)),
                "list_export_presets" => Success(ListExportPresets(args)),
                "remove_export_preset" => Success(RemoveExportPreset(args)),
                "save_project_template" => Success(SaveProjectTemplate(args)),
                "list_project_templates" => Success(ListProjectTemplates(args)),
                "remove_project_template" => Success(RemoveProjectTemplate(args)),
                "send_feedback"    => Success(SendFeedback(args)),
                "read_skill"       => Success(ReadSkill(args)),
                "manage_multicam"  => Success(ManageMulticam(args)),
                "change_cam"       => Success(ChangeCam(args)),
                "get_multicam"     => Success(GetMulticam(args)),
                _ => new ToolCallResult { IsError = true, Content = [new TextContent { Type = "text", Text = $"Error: Tool '{name}' is not implemented yet on Windows." }] }
            };
        }
        catch (Exception e)
        {
            // Any exception from argument validation, id expansion or a handler becomes an error
            // result carrying only its message. AlsoKnownIds is still reset by the finally block.
            return new ToolCallResult { IsError = true, Content = [new TextContent { Type = "text", Text = $"Error: {e.Message}" }] };
        }
        finally { AlsoKnownIds.Value = null; }
    }

    /// <summary>Import one host-provided media file.</summary>
    public static ToolCallResult ImportMediaFile(
        ProjectSession session,
        string sourcePath,
        string? targetName = null,
        string? folderId = null,
        bool referenceInPlace = false,
        CancellationToken cancellationToken = default)
    {
        // A null session throws here, outside the try, so it reaches the caller as an exception
        // and not as an error result.
        ArgumentNullException.ThrowIfNull(session);
        try
        {
            // Failures inside the import, including cancellation through the token, are caught
            // below and returned as an error result.
            var item = ImportMediaFileEntry(session, sourcePath, targetName, folderId,
                referenceInPlace, cancellationToken);
            // Success shortens ids against the current universe only, because AlsoKnownIds is set
            // only inside ExecuteCore.
            return Success(ReadyImportResponse(item));
        }
        catch (Exception error) { return Error(error.Message); }
    }

    /// <summary>App-facing smart edit: removes silence with the editor's detection
    /// options through the same path as the MCP tool.</summary>
    public static ToolCallResult RemoveSilenceForEditor(SilenceDetectionOptions options)
    {
        // Null options throws directly. Validate runs inside the try, so invalid options come back
        // as an error result.
        ArgumentNullException.ThrowIfNull(options);
        // The same RemoveSilence core used by the remove_silence tool does the work, so the editor
        // and the tool produce the same result shape.
        try { options.Validate(); return Success(RemoveSilence(options, null, false)); }
        catch (Exception error) { return Error(error.Message); }
    }

    private static ToolCallResult Success(object obj)
    {
        // The JSON is compact with no indentation, because tool results are consumed by clients
        // and not read by people.
        var json = JsonSerializer.Serialize(obj, new JsonSerializerOptions { WriteIndented = false });
        // Verbose 36-char ids become short refs after the handler ran, so in-app
        // tool results match what external MCP clients receive.
        return ShortenOutgoing(new ToolCallResult { IsError = false, Content = [new TextContent { Type = "text", Text = json }] });
    }

    /// <summary>
    /// Error results pass through unchanged. Successful results have their full ids replaced by
    /// short refs.
    /// </summary>
    private static ToolCallResult ShortenOutgoing(ToolCallResult result)
    {
        if (result.IsError) return result;
        var known = CollectIdUniverse();
        var also = AlsoKnownIds.Value;
        // For example, if remove_clips deletes clip X, X is gone from CollectIdUniverse but still
        // in the pre-call set, so the response refers to X by the same short ref the caller used.
        if (also is { Count: > 0 }) known.UnionWith(also); // pre-mutation ids a handler reported
        return ToolIdShortener.Shorten(result, known);
    }

    /// <summary>
    /// Uses the same "Error: " prefix as ExecuteCore's catch, so both kinds of failure look alike
    /// to clients.
    /// </summary>
    private static ToolCallResult Error(string message) =>
        new() { IsError = true, Content = [new TextContent { Type = "text", Text = $"Error: {message}" }] };

    /// <summary>
    /// Handlers that need a project call this, so they all fail with the same message when nothing
    /// is open.
    /// </summary>
    private static ProjectSession GetSession() =>
        ProjectHub.ActiveSession ?? throw new InvalidOperationException("No active project session. Open or create a project first.");

    // MARK: - Snapshots

    /// <summary>Persisted playhead for a timeline (clamped into range). The
    /// playhead lives in the project's view state, per timeline.</summary>
    internal static int PlayheadFrame(ProjectSession session, Timeline timeline) =>
        session.ProjectFile.ViewStates is { } states
        && states.TryGetValue(timeline.Id, out var view)
            ? Math.Clamp(view.PlayheadFrame, 0, Math.Max(0, timeline.TotalFrames))
            : 0;

    /// <summary>Header label for a track, derived from the kinds of all tracks
    /// in the timeline and the track's index.</summary>
    private static string TrackLabel(Timeline timeline, int index) =>
        TrackLabels.LabelFor(timeline.Tracks.Select(t => t.Type).ToList(), index);

    // MARK: - Project tools

    private static object GetProjects()
    {
        // Reads the registry of known projects, and the active session is read once so every entry
        // is compared against the same session.
        var entries = ProjectRegistry.Load();
        var session = ProjectHub.ActiveSession;
        // A file: URL is converted to a local path before comparison and output. isActive and
        // isOpen are computed identically because only one session can be open at a time.
        var recent = entries
            .Select(e => new
            {
                id = e.Id.ToString().ToUpperInvariant(),
                name = e.Name,
                url = e.Url.StartsWith("file:") ? new Uri(e.Url).LocalPath : e.Url,
                isActive = session != null && PathEquals(session.PackagePath, e.Url.StartsWith("file:") ? new Uri(e.Url).LocalPath : e.Url),
                isOpen = session != null && PathEquals(session.PackagePath, e.Url.StartsWith("file:") ? new Uri(e.Url).LocalPath : e.Url),
                isAccessible = e.IsAccessible
            })
            .ToList();
        // No open session gives null. A session without a package path is reported as "Untitled
        // Project" with an empty url.
        object? openFile = session == null ? null : new
        {
            name = string.IsNullOrEmpty(session.PackagePath) ? "Untitled Project"
                : ProjectConstants.ProjectName(session.PackagePath),
            url = session.PackagePath ?? ""
        };
        // activeProjectCount can only be 0 or 1 because ProjectHub holds a single session.
        return new
        {
            activeProjectCount = session == null ? 0 : 1,
            recentProjects = recent,
            openFileWindow = openFile
        };
    }

    private static object OpenProject(JsonObject args)
    {
        var name = args["name"]?.GetValue<string>();
        var id = args["id"]?.GetValue<string>();
        var path = args["path"]?.GetValue<string>();
        // Any of name, id or path can identify the project, and ResolveProjectUrl turns them into
        // one package location.
        var url = ProjectHub.ResolveProjectUrl(name, id, path);
        // A project package is a directory, so a plain file at that location is rejected as well.
        if (!Directory.Exists(url)) throw new InvalidOperationException($"No project at {url}.");
        var current = ProjectHub.ActiveSession;
        // Reopening the already active project returns its snapshot without reloading it, which
        // keeps its unsaved changes. This check comes before the dirty check so that case never
        // errors.
        if (current != null && PathEquals(current.PackagePath, url)) return GetProjectSnapshot("active");
        // A different project with unsaved changes blocks the open. A clean session is replaced
        // without an explicit save.
        if (current is { IsDirty: true }) throw new InvalidOperationException(
            "Close the current project first (close_project). Unsaved changes would be discarded.");
        // The project is opened before it is registered, so a package that fails to load is never
        // added to the registry.
        ProjectHub.ActiveSession = ProjectSession.Open(url);
        ProjectRegistry.Register(url);
        // Interrupted imports are resolved only after the new session is active.
        ResolveInterruptedImports(ProjectHub.ActiveSession);
        return GetProjectSnapshot("active");
    }

    private static object NewProject(JsonObject args)
    {
        // env override for tests/headless; default ~/Documents/Projects
        var docDir = EnvCompat.Get("DALRENOR_PROJECTS_DIR") is { Length: > 0 } envDir
            ? envDir : Path.Combine(UserDataRoots.DocumentsRoot, "Projects");
        var rawName = args["name"]?.GetValue<string>();
        // A missing or whitespace-only name falls back to "Untitled Project", which still has to
        // pass ValidateDisplayName.
        var name = string.IsNullOrWhiteSpace(rawName) ? "Untitled Project" : rawName!;
        var aspectRatio = args["aspectRatio"]?.GetValue<string>();
        var quality = args["quality"]?.GetValue<string>();
        // TryGetValue is used so that a template value that is not a string is treated as absent
        // instead of throwing.
        string templateArg = args["template"] is JsonValue templateNode
            && templateNode.TryGetValue<string>(out var templateName) ? templateName! : null!;
        var validName = ProjectPackageOperations.ValidateDisplayName(name);
        if (!validName.IsValid) throw new InvalidOperationException(validName.Error);
        // The folder name comes from the normalized display name plus the package extension, under
        // docDir.
        var url = Path.Combine(docDir, validName.NormalizedName + ProjectConstants.PackageExtension);
        // An existing directory or file at the target path is refused, so no project is ever
        // overwritten.
        if (Directory.Exists(url) || File.Exists(url)) throw new InvalidOperationException($"Project at {url} already exists.");
        var current = ProjectHub.ActiveSession;
        // The dirty check runs before anything is written to disk.
        if (current is { IsDirty: true }) throw new InvalidOperationException(
            "Close the current project first (close_project). Unsaved changes would be discarded.");
        ProjectTemplateContents? template = null;
        // A named template that cannot be loaded is an error, not a silent fallback to a blank
        // project.
        if (!string.IsNullOrWhiteSpace(templateArg))
            template = ProjectTemplateStore.Shared.TryLoad(templateArg)
                ?? throw new InvalidOperationException("Project template not found: " + templateArg);
        // Rate arguments are parsed before a session or any directory is created, so a bad fps
        // fails with nothing left on disk.
        var rate = ReadProjectRate(args);
        var dropFrame = args["dropFrame"]?.GetValue<bool>();
        ProjectSession session;
        if (template != null)
        {
            // an explicit fps/native-rate argument overrides the template's rate
            session = ProjectSession.FromTemplate(template.Project, template.Manifest ?? new MediaManifest());
            // An explicit rate or dropFrame is applied to every timeline in the template, and each
            // one is marked SettingsConfigured.
            if (rate != null || dropFrame != null) foreach (var tl in session.ProjectFile.Timelines)
            {
                // rate is known to be non-null inside this branch, so GetValueOrDefault simply
                // unwraps it.
                if (rate != null) tl.Rate = rate.GetValueOrDefault();
                ApplyTimecodeMode(tl, dropFrame);
                tl.SettingsConfigured = true;
            }
            if (aspectRatio != null || quality != null)
            {
                // The active timeline's size is the default, so quality alone rescales the
                // template's own aspect and an unknown aspectRatio keeps it.
                var (w, h) = ResolveCanvas(aspectRatio, quality, session.ActiveTimeline.Width, session.ActiveTimeline.Height);
                var timelines = session.ProjectFile.Timelines;
                // Clips are refit while each timeline still has its old size, with the new size
                // passed in. Timelines already at the target size are skipped.
                foreach (Timeline tl in timelines) if (tl.Width != w || tl.Height != h)
                    ClipRefit.ForCanvasChange(tl, w, h,
                        clip => ClipRefit.SourceSize(session.Manifest, timelines, clip));
                // Only after refitting are the new dimensions written to every timeline.
                foreach (var tl in timelines) { tl.Width = w; tl.Height = h; tl.SettingsConfigured = true; }
            }
        }
        else
        {
            // Without a template the canvas defaults to 1920x1080 before aspectRatio and quality
            // are applied.
            var (width, height) = ResolveCanvas(aspectRatio, quality, 1920, 1080);
            session = ProjectSession.CreateNew("Timeline 1", 30, width, height, rate);
            // Drop-frame rules are checked against the rate the new timeline was created with.
            ApplyTimecodeMode(session.ActiveTimeline, dropFrame);
        }
        Directory.CreateDirectory(docDir);
        Directory.CreateDirectory(url);
        try
        {
            // The media subfolder exists before the first save.
            Directory.CreateDirectory(Path.Combine(url, "media"));
            session.Save(url);
        }
        catch
        {
            // Any failure while creating or saving removes the partial package, then rethrows, so
            // the session is neither activated nor registered.
            try { Directory.Delete(url, true); } catch { /* best-effort cleanup of a partial package */ }
            throw;
        }
        // The new session becomes active only after a successful save, which replaces any clean
        // session that was open.
        ProjectHub.ActiveSession = session;
        ProjectRegistry.Register(url);
        return GetProjectSnapshot("created");
    }

    private static FrameRate? ReadProjectRate(JsonObject args)
    {
        // Deserializing as double? accepts both integer and decimal JSON numbers, and a JSON null
        // gives null.
        var fps = args["fps"] is { } fpsNode ? JsonSerializer.Deserialize<double?>(fpsNode) : null;
        var numerator = args["fpsNumerator"]?.GetValue<int>();
        var denominator = args["fpsDenominator"]?.GetValue<int>();
        // An exact numerator/denominator pair takes precedence over fps. A missing half is passed
        // to TryProjectRate as 0.
        if (numerator.HasValue || denominator.HasValue)
        {
            if (!FrameRate.TryProjectRate(numerator ?? 0, denominator ?? 0, out var exact))
                throw new ArgumentException("Supply both fpsNumerator and fpsDenominator with a supported project rate.");
            // fps may accompany the pair only if it equals the pair's Nominal value or
            // TryFromProjectFps maps it to the same rate. Anything else is a conflict.
            if (fps.HasValue && fps.Value != exact.Nominal
                && !(FrameRate.TryFromProjectFps(fps.Value, out var requested) && requested == exact))
                throw new ArgumentException("fps conflicts with the supplied exact frame rate.");
            return exact;
        }
        // Without any rate arguments the caller keeps its default or the template's rate.
        if (fps == null) return null;
        // Tool parity gets the same contract as the UI. Mapping arbitrary numbers to
        // 30 also accepted 34.5e9 and threw a casting exception at project creation.
        if (FrameRate.TryFromProjectFps(fps.Value, out var compatible)) return compatible;
        throw new ArgumentException("Use a whole frame rate from 1 to 120 or 23.976, 29.97 or 59.94.");
    }
    private static void ApplyTimecodeMode(Timeline timeline, bool? dropFrame)
    {
        // A missing dropFrame argument leaves the timeline's DropFrame untouched.
        if (dropFrame is null) return;
        // Asking for drop-frame on a rate that cannot support it is an error instead of being
        // ignored.
        if (dropFrame is true && !timeline.Rate.SupportsDropFrame)
            throw new ArgumentException("Drop-frame timecode requires 29.97 or 59.94 fps.");
        // For example, true on a supporting rate stores null, and false on a supporting rate
        // stores false. false on a rate without drop-frame support stores null.
        timeline.DropFrame = timeline.Rate.SupportsDropFrame && dropFrame is false ? false : (bool?)null;
    }

    /// <summary>Canvas dimensions for the aspectRatio/quality args. quality sets
    /// the short side of the chosen aspect and scales the other side to keep its
    /// proportions. Unknown values keep the defaults.</summary>
    private static (int Width, int Height) ResolveCanvas(string? aspectRatio, string? quality,
        int width, int height)
    {
        // An unknown or null aspectRatio leaves the incoming width and height as they are.
        switch (aspectRatio)
        {
            case "16:9": width = 1920; height = 1080; break;
            case "9:14": width = 1080; height = 1680; break;
            case "9:16": width = 1080; height = 1920; break;
            case "1:1": width = 1080; height = 1080; break;
            case "4:3": width = 1440; height = 1080; break;
            case "2.4:1": width = 2560; height = 1080; break;
        }
        if (quality != null)
        {
            // An unrecognized quality string falls back to a 1080 short side.
            var shortSide = quality switch
            {
                "720p" => 720,
                "1080p" => 1080,
                "2K" => 1440,
                "4K" => 2160,
                _ => 1080
            };
            // For example, 9:16 at 720p is 1080x1920, so height = round(720*1920/1080) = 1280 and
            // width = 720. 2.4:1 at 4K is 2560x1080, so width = round(2160*2560/1080) = 5120 and
            // height = 2160.
            if (width <= height) // portrait or square: short side is width
            {
                height = (int)Math.Round(shortSide * (double)height / width);
                width = shortSide;
            }
            else
            {
                width = (int)Math.Round(shortSide * (double)width / height);
                height = shortSide;
            }
        }
        return (width, height);
    }

    private static object CloseProject(JsonObject args)
    {
        ProjectSession? session;
        // Any identifying argument means that exact project must be the active one. Otherwise
        // nothing is saved or closed.
        if (args["name"] != null || args["id"] != null || args["path"] != null)
        {
            var url = ProjectHub.ResolveProjectUrl(args["name"]?.GetValue<string>(), args["id"]?.GetValue<string>(), args["path"]?.GetValue<string>());
            session = ProjectHub.ActiveSession is { } active && PathEquals(active.PackagePath, url) ? active
                : throw new InvalidOperationException($"Project at {url} isn't open.");
        }
        else
        {
            session = ProjectHub.ActiveSession ?? throw new InvalidOperationException("No project is open.");
        }
        // The closing name is captured before the session reference is dropped.
        var closedName = session.PackagePath is null ? "Untitled Project"
            : ProjectConstants.ProjectName(session.PackagePath);
        // The session is saved unconditionally before it is cleared. If Save throws, ActiveSession
        // stays set and ExecuteCore reports the error.
        session.Save();
        ProjectHub.ActiveSession = null;
        // remainingOpenProjects is always 0 because only one project can be open.
        return new { summary = "closed", closedProjectName = closedName, remainingOpenProjects = 0 };
    }

    // MARK: - Timeline structure

    private sealed record ClipPlacement
    {
        /// <summary>
        /// A clip's location is its track id, the track's position in the list, its start frame and
        /// its duration.
        /// </summary>
        public required string TrackId { get; init; }
        public int Index { get; init; }
        public int Start { get; init; }
        public int Duration { get; init; }

        /// <summary>
        /// Index is left out, so a clip whose track only changed position in the track list still
        /// counts as in the same place.
        /// </summary>
        public bool SamePlace(ClipPlacement other) =>
            TrackId == other.TrackId && Start == other.Start && Duration == other.Duration;
    }

    private sealed record TimelineSnapshot
    {
        /// <summary>
        /// Placements are keyed by clip id, so a before/after pair of snapshots can be matched clip
        /// by clip.
        /// </summary>
        public required Dictionary<string, ClipPlacement> Placements { get; init; }
        /// <summary>
        /// Track ids are listed in timeline order, which keeps the track ordering for comparison.
        /// </summary>
        public required List<string> TrackIds { get; init; }
    }

    private static TimelineSnapshot TakeTimelineSnapshot(Timeline timeline)
    {
        // If a clip id occurred twice, the later track's placement would overwrite the earlier
        // one.
        var placements = new Dictionary<string, ClipPlacement>();
        var trackIds = new List<string>();
        for (var trackIndex = 0; trackIndex < timeline.Tracks.Count; trackIndex++)
        {
            var track = timeline.Tracks[trackIndex];
            trackIds.Add(track.Id);
            foreach (var clip in track.Clips)
                placements[clip.Id] = new ClipPlacement
                {
                    TrackId = track.Id, Index = trackIndex,
                    Start = clip.StartFrame, Duration = clip.DurationFrames
                };
        }
        return new TimelineSnapshot { Placements = placements, TrackIds = trackIds };
    }

    private sealed record LinkFold
    {
        /// <summary>
        /// Each entry maps a visual clip id to its linked audio clip and the index of the audio
        /// clip's track.
        /// </summary>
        public Dictionary<string, (Clip Audio, int TrackIndex)> PartnerByVisualId { get; } = new();
        /// <summary>
        /// Ids of audio clips absorbed into a visual partner.
        /// </summary>
        public HashSet<string> FoldedAudioIds { get; } = new();
        /// <summary>
        /// The number of folded audio clips on each track index.
        /// </summary>
        public Dictionary<int, int> FoldedCountByTrack { get; } = new();
    }

    /// <summary>Audio clips folded into a linked visual, keyed by the visual's ID,
    /// with the set of folded audio IDs and per-track counts of folded audio.</summary>
    private static LinkFold BuildLinkFoldPlan(Timeline timeline)
    {
        // Clips are grouped by link group across all tracks, and each one keeps its track index.
        var clipsByGroup = new Dictionary<string, List<(Clip Clip, int TrackIndex)>>();
        for (var trackIndex = 0; trackIndex < timeline.Tracks.Count; trackIndex++)
            foreach (var clip in timeline.Tracks[trackIndex].Clips)
            {
                // Clips without a link group can never fold.
                if (string.IsNullOrEmpty(clip.LinkGroupId)) continue;
                if (!clipsByGroup.TryGetValue(clip.LinkGroupId, out var bucket))
                    clipsByGroup[clip.LinkGroupId] = bucket = new List<(Clip, int)>();
                bucket.Add((clip, trackIndex));
            }

        var plan = new LinkFold();
        foreach (var members in clipsByGroup.Values)
        {
            if (members.Count != 2) continue; // only the strict 1v1 shape folds
            // With exactly two members, one audio and one visual index are found only when the
            // kinds differ.
            var audio = members.FindIndex(m => m.Clip.MediaType == ClipType.audio);
            var visual = members.FindIndex(m => m.Clip.MediaType != ClipType.audio);
            if (audio < 0 || visual < 0) continue; // same shape, but both one kind (e.g. a caption stack)
            var (audioClip, trackIndex) = members[audio];
            var (visualClip, _) = members[visual];
            // The map is keyed by the visual clip, but the stored track index belongs to the audio
            // clip.
            plan.PartnerByVisualId[visualClip.Id] = (audioClip, trackIndex);
            plan.FoldedAudioIds.Add(audioClip.Id);
            // A track with two folded audio clips from separate groups ends up with a count of 2.
            plan.FoldedCountByTrack[trackIndex] = plan.FoldedCountByTrack.GetValueOrDefault(trackIndex) + 1;
        }
        return plan;
    }
}
