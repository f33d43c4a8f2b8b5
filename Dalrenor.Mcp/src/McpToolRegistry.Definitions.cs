/*
 * Builds the catalogue of callable tools in one pass. InitializeTools calls Register once per tool
 * with four things: a name, the Annotate hint block, a description string and a JSON Schema tree
 * for the arguments. The schema trees are made from System.Text.Json.Nodes objects through the
 * Obj, Prop, Arr, Merge and ObjectSchema helpers. Shared fragments such as TextStyleProperties,
 * ExportAudioSchema, MediaInputs and CurvePoints are called afresh at each site. Descriptions name
 * other tools by their registered names, so renaming a tool means updating every description that
 * mentions it. Nothing here runs a tool; it only describes each one's name, hints, text and
 * argument shape.
 */
using System.Text.Json.Nodes;

namespace Dalrenor.Mcp;

public static partial class McpToolRegistry
{
    /// <summary>
    /// Runs every Register call in source order with no branching, and each new JsonObject written
    /// inline is a new node on every run. A JsonNode can belong to only one parent: attaching a
    /// node that already has a parent throws InvalidOperationException. That is why shared pieces
    /// such as TextStyleProperties() or ExportAudioSchema() are obtained by calling the helper at
    /// each use site rather than by building one instance and attaching it to several schemas.
    /// </summary>
    private static void InitializeTools()
    {
        // Takes no arguments, so ObjectSchema() is called with no property map. The hints mark it
        // read-only and idempotent, and openWorld is false because the list is local state. Its
        // description names manage_project with action='list' as the same operation, so both paths
        // are expected to return the same shape: openCount, projects with id, name and path, and
        // the active project.
        Register("get_projects",
            Annotate("List Projects", readOnly: true, destructive: false, idempotent: true, openWorld: false),
            """List known Dalrenor projects, most recently opened first. Read-only; shortcut equivalent to manage_project with action='list' (use open_project, new_project, or close_project to change projects). Returns openCount, projects (id, name, path), and the active project.""",
            ObjectSchema());

        // All three selectors are optional because no required list is passed to ObjectSchema, and
        // the schema does not say which one wins if several are sent. openWorld is true here,
        // unlike new_project and close_project, because binding a project may resume a hosted
        // generation and download its remote result. name and path carry the same wording as in
        // close_project, so both tools accept the same identifiers.
        Register("open_project",
            Annotate("Open Project", readOnly: false, destructive: false, idempotent: true, openWorld: true),
            """Open an existing Dalrenor project and make it active for this MCP session. Identify the project by id, name, or path (shortcut for manage_project action='open'; use new_project to create one). Replaces the session's active project handle without deleting files (in the desktop app, binding a project with an unfinished hosted generation may auto-resume and download its remote result); fails if not found. Returns the active project snapshot.""",
            ObjectSchema(
                Obj(
                    ("name", Prop("string", "Project name, matched case-insensitively.")),
                    ("id", Prop("string", "Project id from get_projects.")),
                    ("path", Prop("string", "Filesystem path to a .dalrenor or .palmier package.")))));

        // The fps, fpsNumerator, fpsDenominator and dropFrame fields repeat word for word in
        // manage_project and set_project_settings, so edits to one should be copied to the others.
        // fps is typed number, not integer, so fractional rates pass the schema. 23.976 is
        // 24000/1001, and with fpsNumerator=24000 and fpsDenominator=1001 a caller may send fps=24
        // as the rounded value. The two integer fields act only as a pair. idempotent is false
        // because every call creates a new project folder.
        Register("new_project",
            Annotate("Create Project", readOnly: false, destructive: false, idempotent: false, openWorld: false),
            """Create a new project inside the user's configured Dalrenor projects folder and make it active. Shortcut for manage_project action='create' (use open_project for existing projects). Supply a single folder name (no path separators); fails if an invalid name or unknown template is given. Passing template copies that template's initial state; fpsNumerator/fpsDenominator override fps when both are set. Returns the new active project snapshot.""",
            ObjectSchema(
                Obj(
                    ("name", Prop("string", "Project name (single folder name under the projects directory). Defaults to 'Untitled Project'.")),
                    ("template", Prop("string", "Optional saved project template name from list_project_templates. Fails without creating a project if unknown.")),
                    ("fps", Prop("number", "Whole rate (1-120) or 23.976, 29.97, 59.94. With an exact pair, fps may be the rounded integer.")),
                    ("fpsNumerator", Prop("integer", "Exact project frame rate numerator. Supply with fpsDenominator.")),
                    ("fpsDenominator", Prop("integer", "Exact project frame rate denominator. Use 1001 for NTSC.")),
                    ("dropFrame", Prop("boolean", "Use drop-frame timecode at 29.97 or 59.94 (default true for these rates).")),
                    ("aspectRatio", Prop("string", "Optional canvas aspect ratio.", "16:9", "9:16", "1:1", "4:3", "2.4:1", "9:14")),
                    ("quality", Prop("string", "Optional resolution preset.", "720p", "1080p", "2K", "4K")))));

        // Same selector trio as open_project, all optional; with none supplied, the active project
        // is the target. It is marked not idempotent because a second close of the same project
        // finds nothing open and fails. destructive stays false because the project is saved
        // before it closes and no file is removed.
        Register("close_project",
            Annotate("Close Project", readOnly: false, destructive: false, idempotent: false, openWorld: false),
            """Save and close an open project without deleting any files. Shortcut for manage_project action='close' (use open_project or new_project to switch projects). Omit all arguments to close the active project, or target it by id, name, or path; fails if no matching project is open. Always saves before closing and returns {status, name, openCount}.""",
            ObjectSchema(
                Obj(
                    ("name", Prop("string", "Project name, matched case-insensitively.")),
                    ("id", Prop("string", "Project id from get_projects.")),
                    ("path", Prop("string", "Filesystem path to a .dalrenor or .palmier package.")))));

        // Router over the four project tools, so its property list is the union of the open,
        // create and close arguments, with only action required. JSON Schema as written here
        // cannot tie a field to one action value. The 'Create only.' and 'Used by open or close.'
        // prefixes in the field descriptions are the only place that rule reaches the client.
        // openWorld is true because the open branch can resume a hosted generation, the same
        // reason open_project carries that flag.
        Register("manage_project",
            Annotate("Manage Projects", readOnly: false, destructive: false, idempotent: false, openWorld: true),
            """Combined router to list, open, create, or close Dalrenor projects for this MCP session (single-action shortcuts: get_projects, open_project, new_project, close_project). Set action to 'list', 'open' (by id/name/path; in the desktop app, opening a project with an unfinished hosted generation may auto-resume/download it), 'create' (optional name, template, fps/aspectRatio/quality), or 'close' (saves first). Never deletes projects or files. Returns the project list or updated session snapshot.""",
            ObjectSchema(
                Obj(
                    ("action", Prop("string", "Project operation.", "list", "open", "create", "close")),
                    ("name", Prop("string", "Project name. For open/close, matched case-insensitively; for create, defaults to 'Untitled Project'.")),
                    ("id", Prop("string", "Project id returned by action='list'. Used by open or close.")),
                    ("path", Prop("string", "Filesystem path to a .dalrenor or .palmier package. Used by open or close.")),
                    ("fps", Prop("number", "Whole rate (1-120) or 23.976, 29.97, 59.94. With an exact pair, fps may be the rounded integer.")),
                    ("fpsNumerator", Prop("integer", "Exact project frame rate numerator. Supply with fpsDenominator.")),
                    ("fpsDenominator", Prop("integer", "Exact project frame rate denominator. Use 1001 for NTSC.")),
                    ("dropFrame", Prop("boolean", "Use drop-frame timecode at 29.97 or 59.94 (default true for these rates).")),
                    ("aspectRatio", Prop("string", "Create only. Optional canvas aspect ratio.", "16:9", "9:16", "1:1", "4:3", "2.4:1", "9:14")),
                    ("quality", Prop("string", "Create only. Optional resolution preset applied to the aspect ratio.", "720p", "1080p", "2K", "4K")),
                    ("template", Prop("string", "Create only. Optional saved project template name. A name that is not a saved template fails without creating a project."))),
                ["action"]));

        // The optional window is half-open: startFrame=100 with endFrame=200 covers frames 100
        // through 199, 100 frames in all. Either bound may be sent alone. captionDetail is a
        // boolean switch. Without it, captionGroups stay grouped, so per-clip caption ids are not
        // listed. A caller preparing an update_text batch has to set it to get those ids.
        Register("get_timeline",
            Annotate("Get Timeline", readOnly: true, destructive: false, idempotent: true, openWorld: false),
            """Read the active timeline's structured state as JSON: project settings, inFrame/outFrame range marks, tracks, clips, gaps, and captionGroups. Read-only; use inspect_timeline to view rendered preview images or validate_timeline for pre-export health checks.""",
            ObjectSchema(
                Obj(
                    ("startFrame", Prop("integer", "Optional window start frame (inclusive).")),
                    ("endFrame", Prop("integer", "Optional window end frame (exclusive).")),
                    ("captionDetail", Prop("boolean", "Optional. True expands captionGroups into per-clip rows.")))));

        // The three fields choose between one frame and a sampled range. With neither startFrame
        // nor endFrame set, the playhead frame, which is what the viewer shows now, is rendered.
        // With endFrame set, maxFrames sets how many frames are drawn from the span, so
        // startFrame=0, endFrame=300, maxFrames=4 asks for four frames across those 300. Output is
        // image content, not JSON and not a file, which separates it from get_timeline and
        // export_frame.
        Register("inspect_timeline",
            Annotate("Inspect Timeline Preview", readOnly: true, destructive: false, idempotent: true, openWorld: false),
            """Render composited preview PNG frame(s) showing what the viewer displays on the active timeline. Read-only and free of credits; use get_timeline for structured clip/track data or export_frame to save a full-resolution still to disk. Omit startFrame and endFrame to render the current playhead frame, or supply endFrame and maxFrames to sample a range. Returns PNG image content blocks with frame timestamps.""",
            ObjectSchema(
                Obj(
                    ("startFrame", Prop("integer", "Project frame to render. Omit it and endFrame to render the playhead frame, what the user sees now.")),
                    ("endFrame", Prop("integer", "Optional sample end frame.")),
                    ("maxFrames", Prop("integer", "Frames to sample when endFrame is set.")))));

        // Takes a single optional argument. exportPresetId accepts a preset id or a name, the same
        // lookup used by export_project's preset field. save_export_preset likewise matches names
        // case-insensitively. Read-only and idempotent: the scan returns warnings and blocking
        // errors without touching the project, so repeating it gives the same report.
        Register("validate_timeline",
            Annotate("Validate Timeline", readOnly: true, destructive: false, idempotent: true, openWorld: false),
            """Run a read-only pre-export diagnostic scan of the active timeline (offline media, audio/video issues, preset compatibility). Use get_timeline for raw structure or inspect_timeline for visual preview frames. Returns structured warnings and blocking errors without modifying the project.""",
            ObjectSchema(
                Obj(
                    ("exportPresetId", Prop("string", "Optional saved export preset id or name.")))));

        // Both fields are optional. With from omitted, a blank timeline takes the project's fps
        // and resolution. With from set, the copy receives fresh clip and track IDs, so IDs read
        // before the call do not address anything in the new timeline. idempotent is false because
        // every call adds another timeline, and the switch to it is part of the same undo step.
        Register("create_timeline",
            Annotate("Create Timeline", readOnly: false, destructive: false, idempotent: false, openWorld: false),
            """Create a new empty timeline (inheriting active project fps and resolution) or duplicate an existing timeline via `from`, and switch to it in one undoable step. Use set_active_timeline to switch between existing timelines without creating one. Duplicated timelines receive fresh clip and track IDs; re-read with get_timeline before editing. Returns {timelineId, name, active, note}.""",
            ObjectSchema(
                Obj(
                    ("name", Prop("string", "Optional display name. Auto-generated when omitted.")),
                    ("from", Prop("string", "Optional timelineId to duplicate (copies its tracks, clips, marks, and settings with fresh IDs).")))));

        // timelineId is the only field and is required. Its values come from get_media's timelines
        // list, because get_timeline only reads whichever timeline is active. idempotent is true
        // since switching to the timeline that is already active leaves the same state. Later
        // reads and edits that take no timelineId act on the timeline chosen here.
        Register("set_active_timeline",
            Annotate("Set Active Timeline", readOnly: false, destructive: false, idempotent: true, openWorld: false),
            """Switch which existing timeline in the open project receives subsequent timeline reads and edits. Use create_timeline to add a new timeline or get_media to list available timeline IDs. Keeps all other timelines untouched; fails if timelineId is unknown. Returns {timelineId, name, active}.""",
            ObjectSchema(
                Obj(
                    ("timelineId", Prop("string", "Timeline id from get_media's timelines list."))),
                ["timelineId"]));

        // Uses the same frame-rate fields as new_project. quality overrides width and height and
        // scales the short edge while keeping the aspect ratio: 1080p with aspectRatio 9:16 gives
        // 1080x1920, and with 16:9 gives 1920x1080. Explicit width and height must each be at
        // least 2. The change reaches every timeline in the project and refits existing clip
        // transforms, which is why per-clip framing is pointed at set_clip_properties.
        Register("set_project_settings",
            Annotate("Set Project Settings", readOnly: false, destructive: false, idempotent: true, openWorld: false),
            """Update frame rate, canvas resolution, or aspect ratio across every timeline in the open project in one undoable step. Use set_clip_properties for per-clip framing instead. Canvas size changes automatically refit existing clip transforms; quality scales the short edge (720p-4K) preserving aspect ratio and overrides explicit width/height. Returns {fps, fpsNumerator, fpsDenominator, dropFrame, resolution, note}.""",
            ObjectSchema(
                Obj(
                    ("fps", Prop("number", "Whole rate (1-120) or 23.976, 29.97, 59.94. With an exact pair, fps may be the rounded integer.")),
                    ("fpsNumerator", Prop("integer", "Exact project frame rate numerator. Supply with fpsDenominator.")),
                    ("fpsDenominator", Prop("integer", "Exact project frame rate denominator. Use 1001 for NTSC.")),
                    ("dropFrame", Prop("boolean", "Use drop-frame timecode at 29.97 or 59.94 (default true for these rates).")),
                    ("width", Prop("integer", "Canvas width in pixels (>= 2). Ignored when quality is set.")),
                    ("height", Prop("integer", "Canvas height in pixels (>= 2). Ignored when quality is set.")),
                    ("aspectRatio", Prop("string", "Preset aspect ratio.", "16:9", "9:16", "1:1", "4:3", "2.4:1", "9:14")),
                    ("quality", Prop("string", "Resolution quality preset (overrides width/height).", "720p", "1080p", "2K", "4K")))));

        // Marks are half-open [inFrame, outFrame): inFrame=48 with outFrame=120 marks frames 48
        // through 119, 72 frames. clipId instead copies that clip's own start and end, and clear
        // removes one or both marks. No field is required, so the exclusions between clipId, clear
        // and the frame fields exist only in the description text. export_project reads these
        // marks when called with range='inToOut'.
        Register("set_timeline_marks",
            Annotate("Set Timeline In/Out Marks", readOnly: false, destructive: false, idempotent: true, openWorld: false),
            """Set or clear the active timeline's In and Out range marks [inFrame, outFrame) in one undoable step; used by export_project with range='inToOut'. Use add_marker for named point/span annotations instead. Returns updated inFrame/outFrame marks.""",
            ObjectSchema(
                Obj(
                    ("inFrame", Prop("integer", "Optional inclusive In mark frame (>= 0).")),
                    ("outFrame", Prop("integer", "Optional exclusive Out mark frame (> 0, and > inFrame when both are set).")),
                    ("clipId", Prop("string", "Optional clip id to mark [clip.startFrame, clip.endFrame). Mutually exclusive with inFrame, outFrame, and clear.")),
                    ("clear", Prop("string", "Clear existing marks ('in', 'out', or 'both'). Mutually exclusive with clipId.", "in", "out", "both")),
                    ("timelineId", Prop("string", "Optional timeline id. Defaults to the active timeline.")))));

        // Has the largest argument set, and most fields are tagged 'video mode only' in text that
        // the schema does not enforce. Quality precedence: bitrateMbps overrides quality, quality
        // overrides the older maxRenderQuality, and proresProfile governs its codec in their
        // place. range and startFrame/endFrame are alternatives; startFrame=300 alone on a
        // 900-frame timeline exports frames 300 to 899. customWidth and customHeight go together,
        // each even within 2-7680, so 1080 passes and 1081 does not. destructive is true because
        // existing destinations are replaced unless overwrite=false.
        Register("export_project",
            Annotate("Export Project", readOnly: false, destructive: true, idempotent: false, openWorld: false),
            """Export the current timeline to disk as video (H.264, H.265, ProRes, HEVC 10-bit HDR), FCPXML, XMEML (xml), or a self-contained .dalrenor package (mode 'palmier' writes .dalrenor). Use export_frame for a single PNG/JPEG still or save_export_preset to save reusable settings. Requires user approval in Ask mode; refuses offline media unless allowOfflineMedia=true and overwrites existing destinations unless overwrite=false. Pass background=true to queue and poll with manage_exports. Returns output path/metrics or queued jobId.""",
            ObjectSchema(
                Obj(
                    ("mode", Prop("string", "Export mode.", "video", "xml", "fcpxml", "palmier")),
                    ("audio", ExportAudioSchema()),
                    ("codec", Prop("string", "video mode codec.", "H.264", "H.265", "ProRes", "HEVC 10-bit HDR")),
                    ("quality", Prop("string", "video mode only. Target visual quality across all non-ProRes encoders (x264, x265, NVENC, AMF, QSV, OpenH264). Default 'standard'. Ignored when bitrateMbps is set; for ProRes use proresProfile.", "standard", "high", "maximum")),
                    ("proresProfile", Prop("string", "video mode with ProRes codec only. ProRes profile ('proxy', 'lt', '422', 'hq', '4444'). Default 'hq'. ProRes determines bitrate from the profile.", "proxy", "lt", "422", "hq", "4444")),
                    ("bitrateMbps", Prop("number", "video mode only (non-ProRes). Optional target average video bitrate in Mbps (0.1-1000). Overrides quality.")),
                    ("resolution", Prop("string", "Resolution.", "720p", "1080p", "2K", "4K", "Match Timeline")),
                    ("customWidth", Prop("integer", "video mode only. Custom output width in pixels (even, 2-7680). Supply together with customHeight; overrides resolution and fits the timeline inside the box.")),
                    ("customHeight", Prop("integer", "video mode only. Custom output height in pixels (even, 2-7680). Supply together with customWidth; overrides resolution and fits the timeline inside the box.")),
                    ("range", Prop("string", "video mode only. 'entire' exports the whole timeline (default when startFrame/endFrame are omitted); 'inToOut' exports the timeline's marked [inFrame, outFrame) range. Cannot be combined with startFrame or endFrame.", "entire", "inToOut")),
                    ("startFrame", Prop("integer", "video mode only. Optional half-open range start frame (>= 0). Defaults to 0 when only endFrame is given. Cannot be combined with range.")),
                    ("endFrame", Prop("integer", "video mode only. Optional half-open range end frame (exclusive, <= totalFrames). Defaults to totalFrames when only startFrame is given. Cannot be combined with range.")),
                    ("outputPath", Prop("string", "Optional destination. When omitted, a name not yet taken in ~/Downloads (<project>.<ext>, then <project> 2.<ext>, …). palmier mode adds .dalrenor to a new package's path (a .palmier suffix becomes .dalrenor) and replaces only an existing .dalrenor or .palmier package that holds project.json: any other folder, a file or a link is refused. The other modes refuse a folder or a link. No mode writes inside a .dalrenor or .palmier folder or the open project.")),
                    ("overwrite", Prop("boolean", "Default true. false refuses when the destination already exists, judged after palmier mode adds .dalrenor.")),
                    ("fcpxmlTarget", Prop("string", "fcpxml mode only.", "resolve", "fcp")),
                    ("timelineId", Prop("string", "Timeline to export (video/xml/fcpxml).")),
                    ("preset", Prop("string", "Export preset id or name.")),
                    ("maxRenderQuality", Prop("boolean", "video mode only. Deprecated alias for quality='maximum'; ignored when quality is specified. Prefer quality ('standard', 'high', 'maximum').")),
                    ("maxBitDepth", Prop("boolean", "video mode only. Deprecated compatibility flag; no longer switches the codec. Pass codec='HEVC 10-bit HDR' explicitly for 10-bit HLG output (converted from the 8-bit SDR render).")),
                    ("preferHardware", Prop("boolean", "video mode only. Overrides the saved prefer-hardware-encode preference; NVENC/QSV/AMF when true, software encoders when false.")),
                    ("background", Prop("boolean", "video mode only. When true, queues the render and returns a jobId immediately; poll with manage_exports.")),
                    ("allowOfflineMedia", Prop("boolean", "video mode only. Default false: a timeline whose picture would be missing clips because their media is offline is refused, and the error names them. true exports anyway, like the editor's Export anyway: those parts of the picture are left blank, offlineMedia lists each offline file with the frame ranges (end exclusive) that use it, and missingPicture lists the clips the render dropped. A timeline with no picture left is still refused.")))));

        // Every field has a fallback: frame falls back to the playhead, format to png or the
        // outputPath extension, and size to the timeline size. width and height form a box that
        // the frame is fitted into with black padding. A 1280x720 box on a 9:16 timeline holds a
        // 405x720 picture between bars, since 720 x 9/16 = 405. It is flagged destructive like
        // export_project because an existing file is replaced unless overwrite=false.
        Register("export_frame",
            Annotate("Export Still Frame", readOnly: false, destructive: true, idempotent: false, openWorld: false),
            """Export a single composited timeline frame to disk as PNG or JPEG through the full-resolution export pipeline, matching exported video color. Use inspect_timeline for in-chat visual inspection without writing a file, or export_project for video/XML exports. Defaults to the current playhead frame at timeline size in ~/Downloads; overwrites existing paths unless overwrite=false. Returns the written file path and dimensions.""",
            ObjectSchema(
                Obj(
                    ("frame", Prop("integer", "Optional project frame to export (>= 0). Omit to export the current playhead frame.")),
                    ("format", Prop("string", "Image format: 'png' (default, or inferred from outputPath extension) or 'jpeg'.", "png", "jpeg")),
                    ("width", Prop("integer", "Optional custom output width in pixels (2-7680). Supply together with height; fits the timeline inside the box with black padding when aspects differ (e.g. 1280x720 for a thumbnail).")),
                    ("height", Prop("integer", "Optional custom output height in pixels (2-7680). Supply together with width.")),
                    ("outputPath", Prop("string", "Optional destination file path. When omitted, writes a free <project>_<timecode>.<ext> file in ~/Downloads. Never writes into a .dalrenor or .palmier folder, over a folder, or through a symbolic link.")),
                    ("overwrite", Prop("boolean", "Default true. false refuses when the destination already exists.")),
                    ("timelineId", Prop("string", "Optional timeline id to export from. Defaults to the active timeline.")),
                    ("allowOfflineMedia", Prop("boolean", "Default false: refuses when a visible clip at that frame is offline. true exports partial picture when at least one layer draws and lists dropped clips in missingPicture.")))));

        // action is required and chooses between list and cancel. jobId is needed only for cancel
        // but is not in the required list, since a required list applies to every call. Because
        // cancel can abort a running render, the whole tool is flagged destructive even though
        // list changes nothing. Job ids come from export_project called with background=true.
        Register("manage_exports",
            Annotate("Manage Export Jobs", readOnly: false, destructive: true, idempotent: false, openWorld: false),
            """List queued or running background exports and their progress, or cancel one by jobId. Use export_project with background=true to queue a render. action='list' is read-only; action='cancel' aborts the target job. Returns job records with jobId, status, progress, path, warnings, and missingPicture.""",
            ObjectSchema(
                Obj(
                    ("action", Prop("string", "list or cancel.", "list", "cancel")),
                    ("jobId", Prop("string", "Required for cancel. A jobId from export_project (background) or manage_exports list."))),
                ["action"]));

        // Only frame is required. endFrame turns a point marker into a span and must be greater
        // than frame: frame=120 with endFrame=180 spans 60 frames. kind, score and endFrame are
        // the fields the detector tools fill with shot_cut, audio_moment and visual_match. Leaving
        // kind out makes a manual marker, which list_markers reports under kind='manual'. Not
        // idempotent, because a repeated call adds a second marker at the same frame.
        Register("add_marker",
            Annotate("Add Marker", readOnly: false, destructive: false, idempotent: false, openWorld: false),
            """Add a timeline marker at a given frame on the active timeline in one undoable step (name is optional). Use update_marker to edit an existing marker, remove_marker to delete markers, or set_timeline_marks for export In/Out ranges. Optional kind, score (0-1), and endFrame support detector moment markers; multiple markers may share a frame. Returns {status, markerId, frame, name, color}.""",
            ObjectSchema(
                Obj(
                    ("frame", Prop("integer", "Project frame to place the marker at (>= 0).")),
                    ("name", Prop("string", "Optional display label.")),
                    ("color", Prop("string", "Optional marker color (default blue).", "red", "orange", "yellow", "green", "blue", "purple")),
                    ("comment", Prop("string", "Optional longer note.")),
                    ("kind", Prop("string", "Optional detector marker kind. Omit for a manual user marker.", "shot_cut", "audio_moment", "visual_match")),
                    ("score", Prop("number", "Optional normalized confidence or intensity score (0-1).")),
                    ("endFrame", Prop("integer", "Optional range end frame (> frame) for span markers."))),
                ["frame"]));

        // Both filters are optional and can be combined. minScore drops every marker without a
        // score, so even minScore=0 returns only scored markers, while leaving minScore out keeps
        // unscored manual ones. 'manual' is a filter value meaning "no kind", not a kind stored on
        // a marker.
        Register("list_markers",
            Annotate("List Markers", readOnly: true, destructive: false, idempotent: true, openWorld: false),
            """List markers on the active timeline, sorted by frame. Read-only; use add_marker, update_marker, or remove_marker to modify markers, or get_timeline for clips. Optional kind and minScore filter manual or detected moment markers. Returns {markers: [{id, frame, endFrame, name, color, comment, kind, score}]}.""",
            ObjectSchema(
                Obj(
                    ("kind", Prop("string", "Optional marker kind filter: 'manual' (no kind), 'shot_cut', 'audio_moment', or 'visual_match'. Omit to return all markers.", "manual", "shot_cut", "audio_moment", "visual_match")),
                    ("minScore", Prop("number", "Optional minimum score filter (0-1). Excludes markers without a score or below minScore.")))));

        // markerId is required and every other field is a partial patch; omitted fields keep their
        // values. kind also accepts 'manual' here as the way to clear a detector kind back to a
        // plain marker, the same word list_markers uses as a filter. Marked idempotent: sending
        // the same patch twice leaves the same marker.
        Register("update_marker",
            Annotate("Update Marker", readOnly: false, destructive: false, idempotent: true, openWorld: false),
            """Update one or more fields of an existing marker on the active timeline in one undoable step. Use add_marker to create a new marker, list_markers to look up markerId, or remove_marker to delete it. Omitted fields keep their current values; fails if markerId is not found. Returns the updated marker fields.""",
            ObjectSchema(
                Obj(
                    ("markerId", Prop("string", "Marker id from list_markers.")),
                    ("frame", Prop("integer", "Optional new project frame (>= 0).")),
                    ("name", Prop("string", "Optional new display label.")),
                    ("color", Prop("string", "Optional new marker color.", "red", "orange", "yellow", "green", "blue", "purple")),
                    ("comment", Prop("string", "Optional new comment note.")),
                    ("kind", Prop("string", "Optional new marker kind, or 'manual' to clear kind back to a manual marker.", "manual", "shot_cut", "audio_moment", "visual_match")),
                    ("score", Prop("number", "Optional new normalized confidence or intensity score (0-1).")),
                    ("endFrame", Prop("integer", "Optional new range end frame (> frame) for span markers."))),
                ["markerId"]));

        // Neither field is required by the schema, yet exactly one must be given. markerId removes
        // a single marker; kind removes every marker of that kind in one undo step, so
        // kind='manual' clears all user markers and leaves detector ones. The two branches return
        // different shapes, {status, markerId} versus {status, kind, removedCount}, so callers
        // should read the one matching their call.
        Register("remove_marker",
            Annotate("Remove Marker", readOnly: false, destructive: true, idempotent: false, openWorld: false),
            """Delete a single marker by markerId, or clear every marker of one kind on the active timeline in one undoable step. Supply exactly one of markerId or kind; use update_marker to edit instead. Fails if markerId is not found or no project is open. Returns {status, markerId} or {status, kind, removedCount}.""",
            ObjectSchema(
                Obj(
                    ("markerId", Prop("string", "Marker id from list_markers to delete. Mutually exclusive with kind.")),
                    ("kind", Prop("string", "Remove every marker of this kind in one undo step ('manual', 'shot_cut', 'audio_moment', or 'visual_match'). Mutually exclusive with markerId.", "manual", "shot_cut", "audio_moment", "visual_match")))));

        // clipIdA, clipIdB and durationFrames are required, and durationFrames must be above 0.
        // The two clips must meet at a cut on one track, A ending where B starts. The type list
        // mixes both media: crossDissolve through wipe are picture transitions, constantPower and
        // equalGain are audio crossfades, and an omitted type gets the default for the track kind.
        // Audio crossfades need handles, meaning source media beyond each clip's trimmed edge, on
        // both clips.
        Register("add_transition",
            Annotate("Add Transition", readOnly: false, destructive: false, idempotent: false, openWorld: false),
            """Add a transition at an adjacent cut between two clips on one track in one undoable step. Use update_transition to adjust an existing transition or remove_transition to delete one. Video defaults to crossDissolve; audio defaults to constantPower and requires source handles on both clips. Refuses locked tracks or non-adjacent clips. Returns the updated timeline summary.""",
            ObjectSchema(
                Obj(
                    ("clipIdA", Prop("string", "Outgoing clip ID immediately before the cut.")),
                    ("clipIdB", Prop("string", "Incoming clip ID immediately after the cut.")),
                    ("type", Prop("string", "Optional transition type (defaults to crossDissolve for video, constantPower for audio).", "crossDissolve", "fadeToBlack", "fadeToWhite", "slideLeft", "slideRight", "slideUp", "slideDown", "wipe", "constantPower", "equalGain")),
                    ("durationFrames", Prop("integer", "Length of the transition in project frames (> 0)."))),
                ["clipIdA", "clipIdB", "durationFrames"]));

        // Takes no arguments. The transitionId values it returns are the keys update_transition
        // and remove_transition take, alongside each transition's type, duration and the two clip
        // IDs at its cut.
        Register("list_transitions",
            Annotate("List Transitions", readOnly: true, destructive: false, idempotent: true, openWorld: false),
            """List every transition on the active timeline with its transitionId, type, durationFrames, and adjacent clip IDs. Read-only; use add_transition, update_transition, or remove_transition to modify transitions. Requires an open project and returns {transitions: [...]}.""",
            ObjectSchema());

        // Only transitionId is required; type and durationFrames are each optional patches.
        // durationFrames is clamped to the room available at the cut rather than refused, so
        // asking for 60 frames where only 40 fit yields 40. Marked idempotent since sending the
        // same patch twice leaves the same transition.
        Register("update_transition",
            Annotate("Update Transition", readOnly: false, destructive: false, idempotent: true, openWorld: false),
            """Update the type and/or duration of an existing cut transition on the active timeline in one undoable step. Use list_transitions to look up transitionId, add_transition to create one, or remove_transition to delete it. Refuses locked tracks or unknown transitionId. Returns the updated timeline summary.""",
            ObjectSchema(
                Obj(
                    ("transitionId", Prop("string", "Transition id from list_transitions.")),
                    ("type", Prop("string", "Optional new transition type.", "crossDissolve", "fadeToBlack", "fadeToWhite", "slideLeft", "slideRight", "slideUp", "slideDown", "wipe", "constantPower", "equalGain")),
                    ("durationFrames", Prop("integer", "Optional new length of the transition in project frames (> 0; clamped to available room)."))),
                ["transitionId"]));

        // Removes the transition record only; the two clips stay in place as a hard cut. Flagged
        // destructive and not idempotent: a second call with the same transitionId no longer finds
        // it and is refused as unknown.
        Register("remove_transition",
            Annotate("Remove Transition", readOnly: false, destructive: true, idempotent: false, openWorld: false),
            """Delete a transition from the active timeline in one undoable step, restoring a hard cut between its clips without removing the clips. Use update_transition to change a transition or list_transitions to find transitionId. Refuses locked tracks or unknown transitionId. Returns the updated timeline summary.""",
            ObjectSchema(
                Obj(
                    ("transitionId", Prop("string", "Transition id from list_transitions."))),
                ["transitionId"]));

        // ids is written as an inline array schema of strings, the pattern used wherever a field
        // takes a list. folder matches descendants, so 'B-roll' also returns items under
        // 'B-roll/Aerials'. pending=true narrows the result to pending assets, the state that
        // generate_* and import_media tell callers to poll via get_media with ids set to the
        // returned mediaRef.
        Register("get_media",
            Annotate("Get Media Library", readOnly: true, destructive: false, idempotent: true, openWorld: false),
            """List the open project's media library inventory: assets (id, name, type, duration, resolution, folder, tags, offline/generation status), folders, and timelines. Read-only query for normal assets (may also settle stale interrupted-import placeholders left by a prior crash); use search_media to find moments by visual or spoken content, or inspect_media to view frames and transcripts of one asset.""",
            ObjectSchema(
                Obj(
                    ("ids", new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Optional asset ids filter." }),
                    ("folder", Prop("string", "Optional folder path filter (e.g. 'B-roll/Aerials'); includes descendants.")),
                    ("pending", Prop("boolean", "Optional. True returns only pending assets.")))));

        // mediaRef is required; every other field narrows or enriches the result. maxFrames runs
        // 1-8 with a default of 3 and is ignored when overview=true. The overview grid holds up to
        // 36 tiles, 6 per row, so 14 distinct moments arrive as 3 rows of 6, 6 and 2, with
        // tileTimestamps listed row by row. startSeconds and endSeconds are source time; clipId is
        // what maps results to project frames.
        Register("inspect_media",
            Annotate("Inspect Media Asset", readOnly: true, destructive: false, idempotent: true, openWorld: false),
            """Inspect one media asset's metadata, sample frames (or storyboard overview), and spoken transcript before placing or editing it. Read-only; use get_media to list all assets or search_media to search across the library. startSeconds/endSeconds scope frames, overview, and transcript (transcribing only that span on demand); clipId maps times to project frames. overview=true returns one storyboard PNG of distinct moments.""",
            ObjectSchema(
                Obj(
                    ("mediaRef", Prop("string", "Asset ID from get_media.")),
                    ("clipId", Prop("string", "Optional clip ID; scopes the transcript to what the clip shows and reports its times in project frames.")),
                    ("maxFrames", Prop("integer", "Sample frame count, 1-8 (default 3). Ignored with overview.")),
                    ("startSeconds", Prop("number", "Source-time window start in seconds.")),
                    ("endSeconds", Prop("number", "Source-time window end in seconds.")),
                    ("wordTimestamps", Prop("boolean", "Add word-level timestamps.")),
                    ("overview", Prop("boolean", "Video only: one storyboard PNG grid (up to 36 tiles, 6 per row) of visually distinct moments across the window, each tile labelled with its time. The result's overview object gives tileTimestamps (source seconds, row-major), columns, rows, tileWidth and tileHeight.")),
                    ("language", Prop("string", "Optional BCP-47 language tag (e.g. 'en')."))),
                ["mediaRef"]));

        // query is required; scope defaults to 'both'. Spoken matches need a transcript to exist
        // already, so a freshly imported asset yields only visual hits until it has been
        // transcribed. Match timestamps are in source seconds, the same unit as add_clips'
        // [inSeconds, outSeconds] source pair.
        Register("search_media",
            Annotate("Search Media Library", readOnly: true, destructive: false, idempotent: true, openWorld: false),
            """Search the open project's media library by on-screen visual content and/or spoken transcript text. Read-only; use get_media to list all assets by metadata/folder or inspect_media to inspect one asset's frames and transcript. Defaults to scope='both'; spoken hits require prior transcription. Returns ranked matches with mediaRef, timestamps in source seconds, and snippets.""",
            ObjectSchema(
                Obj(
                    ("query", Prop("string", "Natural-language visual or spoken search query.")),
                    ("scope", Prop("string", "Search scope (default 'both').", "visual", "spoken", "both")),
                    ("mediaRef", Prop("string", "Optional mediaRef to restrict search to one asset.")),
                    ("limit", Prop("integer", "Optional maximum number of matches to return."))),
                ["query"]));

        // source is a nested object schema written with Obj. The plain strings in its tuples
        // become JsonNode through System.Text.Json's implicit conversion from string. One of url,
        // path, bytes or matte is meant to be set, and only matte declares its own required field,
        // hex. Top-level path, targetName and folderId are older spellings of source.path, name
        // and folder. A local copy of 64 MB or more returns status 'downloading'; a 10 MB copy
        // finishes inline as 'ready'. reference=true links the file where it lies instead of
        // copying it.
        Register("import_media",
            Annotate("Import Media", readOnly: false, destructive: false, idempotent: false, openWorld: true),
            """Import external media into the project's library (local path, HTTPS URL, base64 bytes, or solid color matte). Use relink_media to point an existing offline asset at a replacement file instead. Local paths copy into the project by default (set source.reference=true to link in place). URLs and local copies >= 64 MB run asynchronously returning {mediaRef, status:'downloading'}; poll get_media with ids:[mediaRef] until generationStatus clears. Smaller local imports finish inline with status:'ready'.""",
            ObjectSchema(
                Obj(
                    ("source", Obj(
                        ("type", "object"),
                        ("description", "Source details (supply one of url, path, bytes, or matte)."),
                        ("properties", Obj(
                            ("url", Prop("string", "HTTPS URL. The type comes from mimeType when set, else from the URL path's extension; with neither, the download runs inside the call.")),
                            ("path", Prop("string", "Absolute local file or directory path. Directories mirror their folder structure into the library.")),
                            ("bytes", Prop("string", "Base64 encoded bytes.")),
                            ("matte", Obj(
                                ("type", "object"),
                                ("description", "Solid color PNG matte generation."),
                                ("properties", Obj(
                                    ("hex", Prop("string", "Hex color (e.g. '#0B0B0D').")),
                                    ("aspectRatio", Prop("string", "Aspect ratio.", "Project", "16:9", "9:16", "1:1", "4:3", "9:14", "2.4:1")))),
                                ("required", Arr("hex")))),
                            ("mimeType", Prop("string", "Optional MIME type override.")),
                            ("reference", Prop("boolean", "Local path only. True records the file where it already is (media.json external.absolutePath) instead of copying it into the project. The project stays small and the import is instant, but it is no longer self-contained: move or delete the original and the asset goes offline. Defaults to false (copy).")))))),
                    ("path", Prop("string", "Legacy absolute local path. Prefer source.path. Do not combine with source.")),
                    ("name", Prop("string", "Optional display name.")),
                    ("targetName", Prop("string", "Legacy alias of name.")),
                    ("folder", Prop("string", "Optional destination folder path.")),
                    ("folderId", Prop("string", "Legacy destination folder id. Prefer folder.")))));

        // Both fields are required; path must be absolute and name a file of a compatible media
        // type. The asset is named by an existing mediaRef rather than created, which separates
        // this from import_media. A replacement inside the project's media/ folder stays portable,
        // while one outside is stored as an external reference. Metadata is probed again after the
        // swap.
        Register("relink_media",
            Annotate("Relink Offline Media", readOnly: false, destructive: false, idempotent: true, openWorld: false),
            """Relink an existing library asset to a replacement local file path in one undoable step. Use import_media to add a new asset instead. Files inside the project's media/ folder stay portable; files outside use an external reference. Re-probes metadata and rejects incompatible media types or missing/non-absolute paths. Requires user approval in In-App Chat and external MCP Ask mode. Returns updated asset metadata.""",
            ObjectSchema(
                Obj(
                    ("mediaRef", Prop("string", "Library asset ID from get_media to relink.")),
                    ("path", Prop("string", "Absolute local path to the replacement media file."))),
                ["mediaRef", "path"]));

        // Four independent batches, each optional: createFolders, moves, renames and deletes, all
        // applied in one undo step. A move entry needs items and takes into as a folder path,
        // where the empty string means the library root. A rename entry needs both item and name.
        // Items are named by id or path. Deleting a folder that holds timelines reparents those
        // timelines to the root.
        Register("organize_media",
            Annotate("Organize Media Library", readOnly: false, destructive: true, idempotent: false, openWorld: false),
            """Reorganize the project's media library in one undoable step: create nested folders, move assets/timelines/folders, rename items, or delete unused items (timelines inside deleted folders reparent to root). Use import_media to add files or get_media to inspect existing IDs and paths. Returns updated library counts and folder paths.""",
            ObjectSchema(
                Obj(
                    ("createFolders", new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Nested folder paths to create (e.g. ['B-roll/Aerials'])." }),
                    ("moves", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["items"] = new JsonObject
                                {
                                    ["type"] = "array",
                                    ["items"] = new JsonObject { ["type"] = "string" },
                                    ["description"] = "Asset, timeline, or folder IDs/paths to move."
                                },
                                ["into"] = Prop("string", "Destination folder path (empty string for root).")
                            },
                            ["required"] = Arr("items")
                        },
                        ["description"] = "Batch move instructions placing items into a target folder path."
                    }),
                    ("renames", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["item"] = Prop("string", "Asset, timeline, or folder ID/path."),
                                ["name"] = Prop("string", "New display name."),
                            },
                            ["required"] = Arr("item", "name")
                        },
                        ["description"] = "Items to rename in the library."
                    }),
                    ("deletes", new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Asset or folder IDs/paths to remove from the library." }))));

        // Three batches, reorder, set and remove, sit beside the legacy action, type and
        // trackIndex fields. Each track is named by trackId or current index, and trackId wins
        // when both are present; reorder entries require only to. remove items are anyOf a bare
        // integer or an object, so one list may mix 2 with an object holding a trackId. Indexes
        // shift as tracks move or disappear, which is why the stable trackId from get_timeline is
        // preferred.
        Register("manage_tracks",
            Annotate("Manage Timeline Tracks", readOnly: false, destructive: true, idempotent: false, openWorld: false),
            """Reorder tracks, toggle track flags (muted, hidden, syncLocked, locked), or remove tracks together with all clips on them in one undoable step. Use add_clips (omitting trackIndex) to auto-create new tracks, or remove_clips to delete individual clips without removing the track. trackId takes precedence over index when both are supplied; removing a locked track is refused. Returns the updated tracks list.""",
            ObjectSchema(
                Obj(
                    ("reorder", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["index"] = Prop("integer", "Current track index to move."),
                                ["trackId"] = Prop("string", "Stable track id from get_timeline (preferred over index)."),
                                ["to"] = Prop("integer", "Destination track index.")
                            },
                            ["required"] = Arr("to")
                        },
                        ["description"] = "Track reorder moves (identify each track by trackId or current index)."
                    }),
                    ("set", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["index"] = Prop("integer", "Track index to change."),
                                ["trackId"] = Prop("string", "Stable track id from get_timeline (preferred over index)."),
                                ["muted"] = Prop("boolean", "Mute/unmute track audio."),
                                ["hidden"] = Prop("boolean", "Hide/unhide track video."),
                                ["syncLocked"] = Prop("boolean", "Enable/disable sync lock."),
                                ["locked"] = Prop("boolean", "Lock/unlock track against clip edits and track removal.")
                            }
                        },
                        ["description"] = "Track flag updates (muted, hidden, syncLocked, locked)."
                    }),
                    ("remove", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject
                        {
                            ["anyOf"] = new JsonArray
                            {
                                Prop("integer", "Track index to remove."),
                                new JsonObject
                                {
                                    ["type"] = "object",
                                    ["properties"] = new JsonObject
                                    {
                                        ["index"] = Prop("integer", "Track index to remove."),
                                        ["trackId"] = Prop("string", "Stable track id from get_timeline.")
                                    }
                                }
                            }
                        },
                        ["description"] = "Tracks to remove with their clips: a current track index, or {trackId} or {index}."
                    }),
                    ("action", Prop("string", "Legacy operation. Prefer reorder, set, and remove.", "add", "remove")),
                    ("type", Prop("string", "Legacy track type for action=add ('video' or 'audio').")),
                    ("trackIndex", Prop("integer", "Legacy track index for action=remove.")))));

        // entries is required, and each entry needs mediaRef and startFrame. trackIndex is
        // all-or-nothing: set it on every entry to target existing tracks, or on none to create
        // new tracks. source is an [inSeconds, outSeconds] pair; [2.5, 7.5] takes 5 seconds of
        // media, which is 150 frames at 30 fps. A timelineId in mediaRef nests that timeline.
        // Flagged destructive because whatever the new clip covers on its track is overwritten.
        Register("add_clips",
            Annotate("Add Clips (Overwrite)", readOnly: false, destructive: true, idempotent: false, openWorld: false),
            """Place media assets (or nested timelineIds) on the timeline in one undoable step, overwriting anything covered on the target track. Use insert_clips to ripple-push later clips instead, or add_texts for text titles. Video with audio automatically creates a linked audio clip; set trackIndex on every entry or omit it on every entry to auto-create new tracks. Returns updated timeline summary and created clip IDs.""",
            ObjectSchema(
                Obj(
                    ("entries", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["mediaRef"] = Prop("string", "ID of a media asset, or a timelineId to nest that timeline."),
                                ["trackIndex"] = Prop("integer", "Track index. Omit on every entry to place on new tracks."),
                                ["startFrame"] = Prop("integer", "Timeline frame position."),
                                ["endFrame"] = Prop("integer", "Optional end frame."),
                                ["source"] = new JsonObject
                                {
                                    ["type"] = "array",
                                    ["items"] = new JsonObject { ["type"] = "number" },
                                    ["description"] = "Optional [inSeconds, outSeconds] source trim range."
                                }
                            },
                            ["required"] = Arr("mediaRef", "startFrame")
                        },
                        ["description"] = "Clips to place at explicit timeline start frames."
                    })),
                ["entries"]));

        // trackIndex, atFrame and entries are all required, and trackIndex must name an existing
        // track because this tool does not create one. Entries are laid end to end from atFrame.
        // Entries of 90 and 60 frames at atFrame=300 occupy 300-389 and 390-449, and later clips
        // move right by 150. A linked audio track is rippled by the same amount so sound stays
        // aligned. Not destructive, since nothing is overwritten.
        Register("insert_clips",
            Annotate("Insert Clips (Ripple)", readOnly: false, destructive: false, idempotent: false, openWorld: false),
            """Insert media assets (or nested timelineIds) at atFrame on an existing track and ripple later clips right in one undoable step. Use add_clips for overwrite placement or auto-creating tracks. Video with audio spawns a linked audio clip and ripples its audio track to stay synced. Returns updated timeline summary.""",
            ObjectSchema(
                Obj(
                    ("trackIndex", Prop("integer", "Existing track index to insert into.")),
                    ("atFrame", Prop("integer", "Timeline frame where insertion begins.")),
                    ("entries", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["mediaRef"] = Prop("string", "ID of a media asset, or a timelineId to nest that timeline."),
                                ["source"] = new JsonObject
                                {
                                    ["type"] = "array",
                                    ["items"] = new JsonObject { ["type"] = "number" },
                                    ["description"] = "Optional [inSeconds, outSeconds] source trim range."
                                },
                                ["durationFrames"] = Prop("integer", "Optional duration in project frames.")
                            },
                            ["required"] = Arr("mediaRef")
                        },
                        ["description"] = "Ordered clips to ripple-insert sequentially at atFrame."
                    })),
                ["trackIndex", "atFrame", "entries"]));

        // Each move requires clipId; toTrack and toFrame are each optional, so a move can change
        // the track, the time, or both. A time move shifts linked partners by the same delta. A
        // video clip moved from frame 100 to 160 takes its audio from 100 to 160 too, keeping any
        // split-edit offset. Flagged destructive because the destination is overwritten.
        Register("move_clips",
            Annotate("Move Clips", readOnly: false, destructive: true, idempotent: false, openWorld: false),
            """Move one or more clips to a target track and/or start frame in one undoable step, overwriting anything covered at the destination. Use insert_clips to ripple-insert or trim_clips to adjust edges. Time moves shift all linked partners by the same delta to preserve split edits; refuses locked tracks. Returns updated timeline summary.""",
            ObjectSchema(
                Obj(
                    ("moves", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["clipId"] = Prop("string", "Clip ID to move."),
                                ["toTrack"] = Prop("integer", "Optional destination track index."),
                                ["toFrame"] = Prop("integer", "Optional destination start frame.")
                            },
                            ["required"] = Arr("clipId")
                        },
                        ["description"] = "Clip move operations specifying target track and/or frame."
                    })),
                ["moves"]));

        // Items are built with ObjectSchema, so each edit is a complete object schema requiring
        // clipId and side; either member of a linked pair may be named. Edges are absolute
        // timeline frames, and out edges are exclusive. side='out' with videoEdgeFrame=240 and
        // audioEdgeFrame=270 ends the picture at 239 and the sound at 269. That lets the sound run
        // 30 frames past the cut, an L cut. rollNeighbour=true also moves the touching clip's edge
        // on each changed lane.
        Register("split_av_trim",
            Annotate("Split A/V Trim (J/L Cut)", readOnly: false, destructive: false, idempotent: true, openWorld: false),
            """Trim a linked video/audio pair's video and audio edges to independent absolute timeline frames (J/L cuts) in one undoable batch. Use trim_clips for ordinary single-clip edge trims or set_clip_properties for duration/speed edits. Out edges are exclusive; rollNeighbour=true also trims the touching neighbor. Returns updated timeline summary.""",
            ObjectSchema(
                Obj(
                    ("edits", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = ObjectSchema(
                            Obj(
                                ("clipId", Prop("string", "Either member of a linked A/V pair.")),
                                ("side", Prop("string", "Edge to move.", "in", "out")),
                                ("videoEdgeFrame", Prop("integer", "New video edge in timeline frames.")),
                                ("audioEdgeFrame", Prop("integer", "New audio edge in timeline frames.")),
                                ("rollNeighbour", Prop("boolean", "Roll the adjacent clip on each changed lane (default false)."))),
                            ["clipId", "side"]),
                        ["description"] = "Independent A/V edge trim operations applied atomically."
                    })),
                ["edits"]));

        // clipIds is required. The set grows to take in linked partners, so removing one video
        // clip also removes its linked audio. Targets on locked tracks are skipped, and the call
        // fails only when every target is locked. Gaps stay where the clips were, the difference
        // from ripple_delete_ranges.
        Register("remove_clips",
            Annotate("Remove Clips", readOnly: false, destructive: true, idempotent: false, openWorld: false),
            """Delete one or more clips from the active timeline in one undoable step, leaving gaps in place. Use ripple_delete_ranges to remove time ranges and close gaps, or trim_clips to shorten clip edges. Automatically expands to linked partners (removing a video clip also removes its linked audio) while skipping locked tracks; fails if all targets are locked. Returns updated timeline summary.""",
            ObjectSchema(
                Obj(
                    ("clipIds", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Clip IDs to remove from the timeline (expands to linked partners)."
                    })),
                ["clipIds"]));

        // Takes video clip ids and only ever adds clips; existing audio is not overwritten. A clip
        // that already has linked audio, or whose source media has none, is skipped with a reason
        // in the notes rather than failing the call. Marked idempotent: a second run finds every
        // partner present and skips each one.
        Register("restore_linked_audio",
            Annotate("Restore Linked Audio", readOnly: false, destructive: false, idempotent: true, openWorld: false),
            """Create missing linked audio partner clips for video clips whose source media has audio, in one undoable step without overwriting existing audio. Use link_clips to link existing clips instead. Clips that already have linked audio or lack source audio are skipped with a reason. Returns updated timeline summary and skipped notes.""",
            ObjectSchema(
                Obj(
                    ("clipIds", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Video clip IDs to check and restore linked audio partners for."
                    })),
                ["clipIds"]));

        // clipIds must hold at least two ids, a limit stated only in the description since the
        // array schema has no minItems. Prior groups merge. Linking A with B while B is already
        // linked to C leaves A, B and C in one group. After that, moving or deleting any of them
        // carries the others along.
        Register("link_clips",
            Annotate("Link Clips", readOnly: false, destructive: false, idempotent: true, openWorld: false),
            """Link two or more clips into a shared link group in one undoable step (merging any prior groups) so moves and deletes stay synchronized. Use unlink_clips to separate them or restore_linked_audio to recreate missing audio partners. Refuses locked tracks. Returns updated timeline summary.""",
            ObjectSchema(
                Obj(
                    ("clipIds", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "At least two clip IDs to link."
                    })),
                ["clipIds"]));

        // Unlinking spreads to every unlocked clip in the listed clips' link groups, so naming
        // only the video of a pair also frees its audio. After this, moves and deletes act on each
        // clip alone, and split_av_trim, which needs a linked pair, no longer applies to them.
        Register("unlink_clips",
            Annotate("Unlink Clips", readOnly: false, destructive: false, idempotent: true, openWorld: false),
            """Unlink the listed clips (and every unlocked clip sharing their link group) in one undoable step so video and audio edit independently. Use link_clips to re-link them or split_av_trim for J/L cuts while linked. Refuses locked tracks. Returns updated timeline summary.""",
            ObjectSchema(
                Obj(
                    ("clipIds", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "One or more clip IDs to unlink."
                    })),
                ["clipIds"]));

        // Every trim requires clipId, edge and an absolute toFrame. A start trim changes three
        // values. A clip at frame 100 lasting 200 frames, trimmed to toFrame=130, starts at 130,
        // lasts 170, and adds 30 frames to trimStartFrame at normal speed. An end trim changes
        // only durationFrames. Listing the same clipId twice in one batch is refused.
        Register("trim_clips",
            Annotate("Trim Clips", readOnly: false, destructive: false, idempotent: true, openWorld: false),
            """Trim the start or end edge of one or more clips to an absolute timeline frame in one undoable step. Use split_av_trim for independent video/audio J/L cuts or split_clips to divide a clip into two. Refuses locked tracks and duplicate clipIds. Returns updated timeline summary.""",
            ObjectSchema(
                Obj(
                    ("trims", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = ObjectSchema(
                            Obj(
                                ("clipId", Prop("string", "Clip ID to trim.")),
                                ("edge", Prop("string", "Which edge to move: start adjusts startFrame, durationFrames, and trimStartFrame; end adjusts durationFrames.", "start", "end")),
                                ("toFrame", Prop("integer", "Target absolute timeline frame for that edge."))),
                            ["clipId", "edge", "toFrame"]),
                        ["description"] = "Edge trims to apply atomically."
                    })),
                ["trims"]));

        // Two input forms, with nothing required by the schema: splits lists clipId and atFrame
        // pairs, while trackIndex plus frames cuts every clip on one track. atFrame must lie
        // strictly inside the clip. A clip spanning 100-299 accepts 150, giving 100-149 and
        // 150-299, but refuses 100. Every cut produces new clip IDs, which come back in the
        // returned summary.
        Register("split_clips",
            Annotate("Split Clips", readOnly: false, destructive: false, idempotent: false, openWorld: false),
            """Split clips into two adjacent clips at one or more cut frames in one undoable step without deleting content. Pass either `splits` (per-clip cuts) OR `trackIndex` with `frames` (cut every clip on that track at those frames). Use trim_clips to shorten edges, split_av_trim for J/L cuts, or ripple_delete_ranges to cut and remove spans. Refuses locked tracks or frames outside a clip. Returns updated timeline summary with new clip IDs.""",
            ObjectSchema(
                Obj(
                    ("splits", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["clipId"] = Prop("string", "Clip ID to split."),
                                ["atFrame"] = Prop("integer", "Absolute project frame strictly inside the clip.")
                            },
                            ["required"] = Arr("clipId", "atFrame")
                        },
                        ["description"] = "Explicit {clipId, atFrame} cuts. Supply either splits or (trackIndex + frames)."
                    }),
                    ("trackIndex", Prop("integer", "Track index to cut across when using `frames` (omit when using `splits`).")),
                    ("frames", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "integer" },
                        ["description"] = "Absolute project frames at which to split clips on `trackIndex`."
                    }))));

        // ranges items are fixed-length pairs through minItems and maxItems of 2. They are typed
        // number so that seconds can be fractional. With trackIndex the pairs are project frames.
        // With clipId they are clamped to that clip, and units='seconds' turns them into its
        // source seconds. Removing [120, 180] takes out 60 frames and pulls everything after it 60
        // frames earlier. ignoreSyncLockedTracks is accepted but has no effect on this platform.
        Register("ripple_delete_ranges",
            Annotate("Ripple Delete Ranges", readOnly: false, destructive: true, idempotent: false, openWorld: false),
            """Cut one or more frame/second ranges out and close the resulting gaps in one undoable step. Give exactly one of clipId or trackIndex; use remove_clips to delete whole clips while leaving gaps, or remove_silence/remove_words for audio-driven cuts. Linked partners and multicam siblings are cut by the same frames; refuses before mutating if a partner track holds an unrelated clip inside the cut. Returns updated timeline summary and removedFrames.""",
            ObjectSchema(
                Obj(
                    ("trackIndex", Prop("integer", "Track index; ranges are project frames.")),
                    ("clipId", Prop("string", "Clip ID; ranges are clamped to the clip.")),
                    ("ranges", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "array",
                            ["items"] = new JsonObject { ["type"] = "number" },
                            ["minItems"] = 2,
                            ["maxItems"] = 2
                        },
                        ["description"] = "Ranges to remove, each a [start, end] pair (end > start)."
                    }),
                    ("units", Prop("string", "Ranges unit, default frames (project frames). seconds are the clip's source seconds and need clipId.", "seconds", "frames")),
                    ("ignoreSyncLockedTracks", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "integer" },
                        ["description"] = "Accepted for Mac parity. Windows has no sync lock, so it has no effect."
                    })),
                ["ranges"]));

        // clipIds is the only required field; every other field is a patch applied to all listed
        // clips. speed runs 0.05-8 and rescales duration to keep the same source span, unless
        // durationFrames is also given. A 240-frame clip at speed 2 becomes 120 frames, and at 0.5
        // becomes 480. Static volume, opacity, crop and rotation clear the matching keyframe
        // track, so setting opacity removes an opacity animation. Crop needs left+right and
        // top+bottom below 1: 0.3 plus 0.3 passes, 0.6 plus 0.5 fails.
        Register("set_clip_properties",
            Annotate("Set Clip Properties", readOnly: false, destructive: false, idempotent: true, openWorld: false),
            """Apply property values to one or more clips in one undoable step; omitted fields keep their current values. Use set_keyframes for animated values or apply_color/apply_effect for grading and VFX. Timing changes (durationFrames, trimStartFrame, trimEndFrame, speed) propagate to linked partners (refused on multicam clips — use change_cam); static volume/opacity/crop/rotation clear their keyframe track. Refuses locked tracks; returns updated clips and notes.""",
            ObjectSchema(
                Obj(
                    ("clipIds", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Clip IDs to update atomically."
                    }),
                    ("durationFrames", Prop("integer", "New timeline length in frames (>= 1).")),
                    ("trimStartFrame", Prop("integer", "Source frames trimmed from the start (>= 0).")),
                    ("trimEndFrame", Prop("integer", "Source frames trimmed from the end (>= 0).")),
                    ("speed", Prop("number", "Playback speed multiplier, 0.05 to 8. The timeline length is rescaled to keep the same source content (2x speed, half the frames), unless you also pass durationFrames. Nested timelines don't support retiming.")),
                    ("volume", Prop("number", "Volume 0-1. Clears the clip's volume keyframes.")),
                    ("opacity", Prop("number", "Opacity 0-1. Clears the clip's opacity keyframes.")),
                    ("transform", new JsonObject
                    {
                        ["type"] = "object",
                        ["description"] = "Partial transform; omitted fields keep their current value.",
                        ["properties"] = Obj(
                            ("centerX", Prop("number", "0-1 horizontal center of the clip box.")),
                            ("centerY", Prop("number", "0-1 vertical center of the clip box.")),
                            ("width", Prop("number", "0-1 width as a fraction of the canvas.")),
                            ("height", Prop("number", "0-1 height as a fraction of the canvas.")),
                            ("rotation", Prop("number", "Rotation in degrees, clockwise. Clears the clip's rotation keyframes.")),
                            ("flipHorizontal", Prop("boolean", "Mirror left to right.")),
                            ("flipVertical", Prop("boolean", "Mirror top to bottom.")))
                    }),
                    ("crop", new JsonObject
                    {
                        ["type"] = "object",
                        ["description"] = "Partial edge crop insets (0-1 fractions of source; left+right < 1, top+bottom < 1). Omitted sides keep their current value; clears crop keyframes. Video/image/text clips only.",
                        ["properties"] = Obj(
                            ("top", Prop("number", "Top inset (0-1).")),
                            ("right", Prop("number", "Right inset (0-1).")),
                            ("bottom", Prop("number", "Bottom inset (0-1).")),
                            ("left", Prop("number", "Left inset (0-1).")))
                    }),
                    ("fadeInFrames", Prop("integer", "Fade-in length in frames (>= 0; 0 clears). Clamped to available clip/transition room.")),
                    ("fadeOutFrames", Prop("integer", "Fade-out length in frames (>= 0; 0 clears). Clamped to available clip/transition room.")),
                    ("fadeInCurve", Prop("string", "Fade-in curve.", "linear", "smooth", "hold")),
                    ("fadeOutCurve", Prop("string", "Fade-out curve.", "linear", "smooth", "hold")),
                    ("enabled", Prop("boolean", "Enable or disable the clip (false skips its picture and audio without deleting it or changing opacity/volume).")),
                    ("blendMode", Prop("string", "Blend mode.", "normal", "multiply", "screen", "overlay", "darken", "lighten", "colorDodge", "colorBurn", "hardLight", "softLight", "difference", "exclusion", "hue", "saturation", "color", "luminosity"))),
                ["clipIds"]));

        // fromClipId, toClipIds and domains are all required. Each domains element is a string
        // limited to the listed domain names. On each target the chosen domains are replaced, not
        // merged, using a deep clone of the source's state, so later edits to the source do not
        // reach the targets. Domains left out of the list stay as they were on the target.
        Register("copy_clip_attributes",
            Annotate("Copy Clip Attributes", readOnly: false, destructive: false, idempotent: true, openWorld: false),
            """Copy selected attribute domains (color, effects, transform, crop, fades, audio) from one source clip onto one or more target clips in one undoable step. Use apply_color, apply_effect, or set_clip_properties to author attributes directly instead. Deep-clones mutable state, replaces the chosen domains on targets, and refuses locked target tracks. Returns updated timeline summary.""",
            ObjectSchema(
                Obj(
                    ("fromClipId", Prop("string", "Source clip ID to copy attributes from.")),
                    ("toClipIds", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Target clip IDs to apply copied attributes onto."
                    }),
                    ("domains", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = Prop("string", "Attribute domain.", "color", "effects", "transform", "crop", "fades", "audio"),
                        ["description"] = "Attribute domains to copy."
                    })),
                ["fromClipId", "toClipIds", "domains"]));

        // Rows are arrays whose items are anyOf number or string, so the optional interpolation
        // word can sit at the end of the same array. Frames count from the clip's first frame.
        // volume [30, -6] lowers gain at frame 30 to about half amplitude (10^(-6/20) ≈ 0.5),
        // while [0, 0] leaves it unchanged. position [0, 0.1, 0.2, 'hold'] places the top-left
        // corner there and holds it until the next row. An empty keyframes array clears the whole
        // track.
        Register("set_keyframes",
            Annotate("Set Property Keyframes", readOnly: false, destructive: false, idempotent: true, openWorld: false),
            """Set animated keyframes on one property of one clip in one undoable step, replacing that property's whole keyframe track (use set_clip_properties for static values). Frames are clip-relative (0 = the clip's first frame), so keyframes move with the clip. Each row is [frame, ...values, interpolation?]; interpolation, toward the next keyframe, is linear, hold or smooth (default smooth). A row with too few values is skipped; a later row for the same frame wins. Rows by property: volume [frame, dB], a gain multiplying the static volume (0 = unchanged); opacity [frame, 0-1], replacing the static opacity; rotation [frame, degrees clockwise]; position [frame, x, y], the TOP-LEFT corner of the clip box in 0-1 canvas units (set_clip_properties' transform is center-based); scale [frame, width, height], the box size as 0-1 canvas fractions, not a multiplier; crop [frame, top, right, bottom, left], edge insets as 0-1 fractions of the source. Active position, scale and rotation keyframes override the static transform; returns updated timeline summary.""",
            ObjectSchema(
                Obj(
                    ("clipId", Prop("string", "Clip ID.")),
                    ("property", Prop("string", "Property to animate.", "volume", "opacity", "rotation", "position", "scale", "crop")),
                    ("keyframes", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "array",
                            ["items"] = new JsonObject
                            {
                                ["anyOf"] = new JsonArray
                                {
                                    new JsonObject { ["type"] = "number" },
                                    new JsonObject { ["type"] = "string" }
                                }
                            }
                        },
                        ["description"] = "Rows of [frame, ...values, interpolation?] in the property's shape above. An empty array clears the track."
                    })),
                ["clipId", "property", "keyframes"]));

        // layout and slots are required, and each slot requires only its slot name. A slot carries
        // either existing clipIds, whose transforms are replaced, or a mediaRef, which adds new
        // clips on new tracks between startFrame and endFrame. anchor gives coarse framing and
        // anchorX/anchorY fine 0-1 offsets. fit='fill' crops to cover the cell, while 'fit'
        // letterboxes. change_cam's layout list is the same set without 'full'.
        Register("apply_layout",
            Annotate("Apply Multi-Video Layout", readOnly: false, destructive: false, idempotent: false, openWorld: false),
            """Arrange existing clips or media assets into a multi-video layout preset (split screen, picture-in-picture, grid) in one undoable step. Use set_clip_properties or set_keyframes for custom freeform positioning, or change_cam for multicam angle layouts. Replaces existing transforms on targeted clipIds (or creates new tracks and clips when slots use mediaRef; refuses locked tracks) and returns {layout, slots}.""",
            ObjectSchema(
                Obj(
                    ("layout", Prop("string", "Multi-video layout preset.", "full", "side_by_side", "top_bottom", "pip_bottom_right", "pip_bottom_left", "pip_top_right", "pip_top_left", "grid_2x2", "main_sidebar", "three_up")),
                    ("slots", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["slot"] = Prop("string", "Layout slot name (e.g. 'left', 'right', 'main', 'pip')."),
                                ["mediaRef"] = Prop("string", "Library asset ID to place into this slot (omit when targeting existing clipIds)."),
                                ["clipIds"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Existing timeline clip IDs to position in this slot." },
                                ["anchor"] = Prop("string", "Coarse crop/framing anchor inside the slot.", "center", "top", "bottom", "left", "right", "top_left", "top_right", "bottom_left", "bottom_right"),
                                ["anchorX"] = Prop("number", "Fine horizontal framing offset (0-1)."),
                                ["anchorY"] = Prop("number", "Fine vertical framing offset (0-1).")
                            },
                            ["required"] = Arr("slot")
                        },
                        ["description"] = "Slot assignments mapping existing clipIds or mediaRef assets into the layout's cells."
                    }),
                    ("startFrame", Prop("integer", "Optional timeline start frame when placing mediaRef slots.")),
                    ("endFrame", Prop("integer", "Optional timeline end frame when placing mediaRef slots.")),
                    ("fit", Prop("string", "How media fills each slot: 'fill' crops to cover, 'fit' letterboxes (default 'fill').", "fill", "fit"))),
                ["layout", "slots"]));

        // Only clipId is required, and apply defaults to false, so the plain call is a preview.
        // The hints still mark it not read-only because apply=true writes the crop. targetAspect
        // is width over height, so 9:16 is 0.5625. Centering 16:9 footage, about 1.778, into
        // 0.5625 keeps 0.5625/1.778 ≈ 0.316 of the width, leaving about 0.342 cropped from each
        // side.
        Register("suggest_crop",
            Annotate("Suggest or Apply Reframe Crop", readOnly: false, destructive: false, idempotent: true, openWorld: false),
            """Compute a centered aspect-ratio reframe crop for one video/image clip, and optionally write it to the clip when apply=true. Read-only preview by default (apply=false); set apply=true to overwrite the clip's existing crop in one undoable step (use set_clip_properties for custom asymmetric insets). targetAspect defaults to the active timeline's aspect ratio. Returns {crop, targetAspect, applied}.""",
            ObjectSchema(
                Obj(
                    ("clipId", Prop("string", "Video or image clip ID to analyze/reframe.")),
                    ("targetAspect", Prop("number", "Target width/height ratio (> 0, e.g. 0.5625 for 9:16). Defaults to the active timeline's aspect ratio.")),
                    ("apply", Prop("boolean", "When true, writes the suggested crop onto the clip in one undo step (default false, preview only)."))),
                ["clipId"]));

        // referenceClipId is required and its timing never changes; targets come from targetClipId
        // or targetClipIds. mode 'auto' tries timecode before audio. minConfidence gates audio
        // matches: with minConfidence=0.7, a target matched at 0.55 is reported in failed and is
        // not moved. Shifting a target shifts its linked partners too, so a camera clip and its
        // audio move together.
        Register("sync_clips",
            Annotate("Sync Clips to Reference", readOnly: false, destructive: false, idempotent: false, openWorld: false),
            """Align one or more target clips to a reference clip by shifting target start frames on the timeline in one undoable step (audio waveform correlation or timecode). Use move_clips for manual frame shifts, link_clips to lock clips together afterward, or manage_multicam to build a full multicam group. Linked partners move with each shifted clip; targets below minConfidence are reported in failed without moving. Returns {referenceClipId, synced, shiftedFrames, failed}.""",
            ObjectSchema(
                Obj(
                    ("referenceClipId", Prop("string", "Reference clip ID whose timing stays fixed.")),
                    ("targetClipId", Prop("string", "Single target clip ID to align (alternative to targetClipIds).")),
                    ("targetClipIds", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Target clip IDs to align to referenceClipId (alternative to targetClipId)."
                    }),
                    ("mode", Prop("string", "Alignment method (default 'auto': tries timecode then audio).", "auto", "audio", "timecode")),
                    ("searchWindowSeconds", Prop("number", "Maximum audio correlation search offset in seconds.")),
                    ("minConfidence", Prop("number", "Minimum audio match confidence (0-1) required to shift a target clip."))),
                ["referenceClipId"]));

        // create and ungroup are sibling objects with no top-level required list; exactly one of
        // them is expected. Each create member requires mediaRef and kind, where 'both' makes the
        // asset an angle and a mic at once. angleLabel is the name change_cam refers to later,
        // master defaults to the first camera, and offsetSeconds pins a member rather than leaving
        // its offset to audio sync. ungroup requires groupId and keeps every clip on the timeline.
        Register("manage_multicam",
            Annotate("Manage Multicam Group", readOnly: false, destructive: false, idempotent: false, openWorld: false),
            """Create a synchronized multicam group from library media or ungroup an existing multicam group in one undoable step. Supply either `create` or `ungroup`, not both; use get_multicam to inspect a group and change_cam to switch camera angles. `ungroup` strips multicam metadata while preserving all underlying timeline clips. Returns the groupId, members, and track indexes (or ungrouped status).""",
            ObjectSchema(
                Obj(
                    ("create", new JsonObject
                    {
                        ["type"] = "object",
                        ["description"] = "Create a new synced multicam group from library assets (mutually exclusive with ungroup).",
                        ["properties"] = Obj(
                            ("name", Prop("string", "Group display name.")),
                            ("master", Prop("string", "Master mediaRef (default first camera).")),
                            ("startFrame", Prop("integer", "Timeline start frame for placement (default 0).")),
                            ("searchWindowSeconds", Prop("number", "Audio sync search window in seconds.")),
                            ("members", new JsonObject
                            {
                                ["type"] = "array",
                                ["description"] = "Camera angle and/or audio mic assets to include in the multicam group.",
                                ["items"] = new JsonObject
                                {
                                    ["type"] = "object",
                                    ["properties"] = Obj(
                                        ("mediaRef", Prop("string", "Library asset ID.")),
                                        ("kind", Prop("string", "Member role in the multicam group.", "angle", "mic", "both")),
                                        ("angleLabel", Prop("string", "Angle label referenced by change_cam.")),
                                        ("offsetSeconds", Prop("number", "Optional pinned sync offset in seconds."))),
                                    ["required"] = Arr("mediaRef", "kind")
                                }
                            }))
                    }),
                    ("ungroup", new JsonObject
                    {
                        ["type"] = "object",
                        ["description"] = "Strip multicam grouping metadata without deleting timeline clips (mutually exclusive with create).",
                        ["properties"] = Obj(
                            ("groupId", Prop("string", "Multicam group id from get_multicam."))),
                        ["required"] = Arr("groupId")
                    }))));

        // entries is required; the group is named by groupId or by any clipId inside it. Each
        // entry requires range, a half-open pair, so [120, 240] covers frames 120 through 239.
        // Give angle for a full-frame switch, or layout with angles for a multi-angle view. The
        // first angle is the program one, and fewer angles than slots leave cells empty. Prior
        // switches inside a range are replaced and its overlay clips recreated.
        Register("change_cam",
            Annotate("Switch Multicam Camera", readOnly: false, destructive: false, idempotent: false, openWorld: false),
            """Switch an existing multicam group's active camera angle (or multi-angle layout) over timeline frame ranges in one undoable step. Requires an existing group (create one with manage_multicam; read angle labels with get_multicam). Overwrites prior angle switches inside each range (and recreates multi-angle overlay clips); pass either groupId or any clipId in the group. Full-frame: {range, angle}; multi-angle overlay: {range, layout, angles}. Returns {groupId, switched, cutsMerged, overlayClipIds, program, clamped, skipped}.""",
            ObjectSchema(
                Obj(
                    ("groupId", Prop("string", "Multicam group id from get_multicam (alternative to clipId).")),
                    ("clipId", Prop("string", "Any clip ID in the multicam group (alternative to groupId).")),
                    ("entries", new JsonObject
                    {
                        ["type"] = "array",
                        ["description"] = "Ordered camera switch or multi-angle layout instructions over timeline frame ranges.",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = Obj(
                                ("range", new JsonObject
                                {
                                    ["type"] = "array",
                                    ["description"] = "Half-open [startFrame, endFrame] timeline range for this camera switch.",
                                    ["items"] = new JsonObject { ["type"] = "integer" }
                                }),
                                ("angle", Prop("string", "angleLabel for full-frame switch (from get_multicam).")),
                                ("layout", Prop("string", "Multi-angle layout (not full). angleLabels fill slots in order.", "side_by_side", "top_bottom", "pip_bottom_right", "pip_bottom_left", "pip_top_right", "pip_top_left", "grid_2x2", "main_sidebar", "three_up")),
                                ("angles", new JsonObject
                                {
                                    ["type"] = "array",
                                    ["items"] = Prop("string", "angleLabel in slot order; first is program/main."),
                                    ["description"] = "Required with layout. Fewer than slots leaves cells empty."
                                })),
                            ["required"] = Arr("range")
                        }
                    })),
                ["entries"]));

        // Every field is optional. groupId takes precedence over clipId when both are sent, and
        // with neither the sole group is used when only one exists. startFrame and endFrame bound
        // the program window whose cut rows are returned.
        Register("get_multicam",
            Annotate("Get Multicam Group", readOnly: true, destructive: false, idempotent: true, openWorld: false),
            """Inspect an existing multicam group's member angles, program cut rows, and track indexes. Read-only; use manage_multicam to create or ungroup, and change_cam to switch angles. Identify the group by groupId or clipId (groupId takes precedence if both are passed; omits default to the sole group when only one exists). Returns {groupId, name, members, program, trackIndexes}.""",
            ObjectSchema(
                Obj(
                    ("groupId", Prop("string", "Multicam group id (takes precedence over clipId).")),
                    ("clipId", Prop("string", "Any clip ID belonging to the group (alternative to groupId).")),
                    ("startFrame", Prop("integer", "Optional program window start frame.")),
                    ("endFrame", Prop("integer", "Optional program window end frame.")))));

        // Takes no arguments. One call reverts everything a single assistant tool call changed,
        // matching the one-undo-step rule the editing tools follow. If the newest change on the
        // stack was made by the user, the call is refused instead of undoing it. Marked not
        // idempotent because each call steps one entry further back.
        Register("undo",
            Annotate("Undo Agent Edit", readOnly: false, destructive: false, idempotent: false, openWorld: false),
            """Undo the most recent edit made by the assistant (one call reverts one full tool call). Never touches the user's own manual edits and refuses if the latest change wasn't the assistant's; use redo to re-apply an undone assistant edit. Returns undoneAction; re-read get_timeline before editing again.""",
            ObjectSchema());

        // Takes no arguments and mirrors undo. It re-applies an assistant entry only, and refuses
        // when the next redo entry is the user's or none exists. Not idempotent: two calls can
        // re-apply two separate undone steps.
        Register("redo",
            Annotate("Redo Agent Edit", readOnly: false, destructive: false, idempotent: false, openWorld: false),
            """Re-apply the assistant's most recently undone tool call. Use undo to revert an assistant edit; refuses if the most recently undone change was the user's or no redo entry is available. Returns the re-applied action summary.""",
            ObjectSchema());

        // Transcription runs on the device and is cached on disk, so repeat calls over the same
        // media read the cache. Results are in project frames, unlike inspect_media's source
        // seconds. granularity='words' gives the indexed word list that remove_words addresses,
        // and 'segments' is the default. clipId and trackIndex narrow which audio is transcribed,
        // while startFrame and endFrame narrow the window.
        Register("get_transcript",
            Annotate("Get Timeline Transcript", readOnly: true, destructive: false, idempotent: true, openWorld: false),
            """Return the spoken transcript of the active timeline in project frames using packaged on-device Whisper (cached on disk, read-only). Use inspect_media for a single library asset's source-seconds transcript, remove_words to cut speech, or add_captions to place caption clips. Returns timed segments or words with frame indices.""",
            ObjectSchema(
                Obj(
                    ("startFrame", Prop("integer", "Optional window start frame.")),
                    ("endFrame", Prop("integer", "Optional window end frame.")),
                    ("clipId", Prop("string", "Optional clip ID filter.")),
                    ("trackIndex", Prop("integer", "Transcribe only this audio/video track index.")),
                    ("granularity", Prop("string", "Return word-level or segment-level entries (default 'segments').", "words", "segments")),
                    ("language", Prop("string", "Optional BCP-47 language tag (e.g. 'en').")))));

        // words and matches are alternatives, and neither is required by the schema. Each words
        // item is anyOf a single integer or an inclusive pair. 42 together with [12, 18] removes
        // word 42 and words 12 through 18, eight words in all. The indices are those of
        // get_transcript with granularity='words', and indicesIgnored reports any that were not
        // applied. cutAggressiveness sets how tightly the cut trims around each removed word.
        Register("remove_words",
            Annotate("Remove Spoken Words", readOnly: false, destructive: true, idempotent: false, openWorld: false),
            """Ripple-delete spoken words from the active timeline by transcript word indices or text phrases in one undoable step. Call get_transcript with granularity='words' first to inspect indices; use remove_silence for quiet pauses or ripple_delete_ranges for arbitrary frame spans. Supply either `words` or `matches` (not both); linked audio/video partners are cut together and locked/conflicting tracks refuse before mutating. Returns {removedWords, removedFrames, removedText, cutAggressiveness, indicesIgnored}.""",
            ObjectSchema(
                Obj(
                    ("words", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject
                        {
                            ["anyOf"] = new JsonArray
                            {
                                new JsonObject { ["type"] = "integer" },
                                new JsonObject
                                {
                                    ["type"] = "array",
                                    ["items"] = new JsonObject { ["type"] = "integer" },
                                    ["minItems"] = 2,
                                    ["maxItems"] = 2
                                }
                            }
                        },
                        ["description"] = "Words to remove by get_transcript index: a single index (42) or an inclusive [start, end] span ([12, 18]). Use words or matches, not both."
                    }),
                    ("matches", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Literal word or phrase strings to match in the transcript and ripple-cut (mutually exclusive with words)."
                    }),
                    ("cutAggressiveness", Prop("string", "How tightly to trim around removed words (default 'balanced').", "tight", "balanced", "loose")),
                    ("language", Prop("string", "Optional BCP-47 language tag for on-device Whisper.")))));

        // Defaults are minPauseMs 500, paddingMs 150 and thresholdDb -28. Padding is kept on both
        // sides of each cut. A 900 ms quiet span loses 600 ms, which is 18 frames at 30 fps, while
        // a 500 ms pause qualifies but loses only 200 ms. dryRun=true returns the same fields with
        // no edit and no undo entry. Without trackIndex, the track with the most silence is
        // picked.
        Register("remove_silence",
            Annotate("Remove Silence", readOnly: false, destructive: true, idempotent: false, openWorld: false),
            """Ripple-delete quiet, speech-free dead-air spans from the active timeline's audio (and linked video partners) in one undoable step. Use remove_words to cut specific spoken phrases or ripple_delete_ranges for manual spans. Pass dryRun=true to preview detected silence ranges without modifying the timeline or undo stack; refuses if a linked partner track holds an unrelated clip inside a cut. Returns {ranges, totalRemovedFrames, sectionsFound, trackIndex}.""",
            ObjectSchema(
                Obj(
                    ("minPauseMs", Prop("number", "Minimum quiet pause length in milliseconds (default 500, >= 0). Shorter pauses are preserved.")),
                    ("paddingMs", Prop("number", "Speech-side padding kept on each side of a cut in milliseconds (default 150, >= 0).")),
                    ("thresholdDb", Prop("number", "Silence threshold in dBFS (default -28).")),
                    ("trackIndex", Prop("integer", "Optional track index to cut (plus its linked partners). Omit to auto-select the track with the most silence.")),
                    ("dryRun", Prop("boolean", "When true, returns {ranges, totalRemovedFrames, sectionsFound, trackIndex} without modifying the timeline or undo stack.")))));

        // mediaRef is required and must be an online audio or video asset; images and offline
        // assets fail. The optional window and every beat and downbeat time are in source seconds.
        // Runs on the device and costs no credits, so openWorld stays false.
        Register("detect_beats",
            Annotate("Detect Musical Beats", readOnly: true, destructive: false, idempotent: true, openWorld: false),
            """Detect musical tempo (BPM), beats, and downbeats in a media asset's audio on-device. Read-only and free of credits; use inspect_audio for loudness/peak metrics or detect_audio_moments for excitement spikes. Requires an online audio or video asset (images and offline assets fail). Returns BPM, beat timestamps, and downbeat timestamps in source seconds (optionally windowed by startSeconds/endSeconds).""",
            ObjectSchema(
                Obj(
                    ("mediaRef", Prop("string", "Audio or video library asset ID from get_media.")),
                    ("startSeconds", Prop("number", "Optional source-time window start in seconds.")),
                    ("endSeconds", Prop("number", "Optional source-time window end in seconds."))),
                ["mediaRef"]));

        // Flagged destructive and not read-only only because writeMarkers=true writes or replaces
        // 'shot_cut' markers; without it nothing changes. mediaRef and timeline=true are
        // alternatives, and omitting both analyzes the timeline. threshold, when given, overrides
        // sensitivity. With minScore=0.6 and maxResults=10, only moments scoring at least 0.6
        // count, and at most ten of them come back.
        Register("detect_shot_cuts",
            Annotate("Detect Shot Cuts", readOnly: false, destructive: true, idempotent: false, openWorld: false),
            """Detect hard cuts and fades in a video asset or on the active timeline on-device (cached by media hash). Read-only unless writeMarkers=true, which writes or replaces 'shot_cut' markers in one undoable step without cutting any clips; use detect_audio_moments for loudness spikes or find_similar_frames for visual matches. Returns scored cut/fade timestamps and counts.""",
            ObjectSchema(
                Obj(
                    ("mediaRef", Prop("string", "Video asset ID to analyze. Omit (or pass timeline: true) to analyze the active timeline. Mutually exclusive with timeline: true.")),
                    ("timeline", Prop("boolean", "Analyze the active timeline when true (default when mediaRef is omitted). Mutually exclusive with mediaRef.")),
                    ("sensitivity", Prop("number", "Adaptive detection sensitivity from 0 to 1 (default 0.5; higher detects subtler cuts).")),
                    ("threshold", Prop("number", "Optional explicit cut-difference threshold from 0 to 1 overriding sensitivity.")),
                    ("includeFades", Prop("boolean", "Include fades and dissolves in addition to hard cuts (default true).")),
                    ("minScore", Prop("number", "Minimum normalized score (0-1) required to keep a detected moment (default 0).")),
                    ("maxResults", Prop("integer", "Optional maximum number of top-scored moments to return (1-2000).")),
                    ("writeMarkers", Prop("boolean", "When true, writes scored 'shot_cut' markers onto the active timeline without cutting clips (default false).")),
                    ("replaceExistingKind", Prop("boolean", "When writeMarkers is true, replaces prior 'shot_cut' markers in one undo step without touching manual markers or other kinds (default true).")))));

        // trackIndex and mediaRef are alternatives. On the timeline, perTrack=true scores each
        // audio track on its own and false scores the combined mix. mergeGapSeconds joins nearby
        // peaks: with the default 1.0, spans at 10.0-10.5 s and 11.2-11.8 s, 0.7 s apart, become
        // one 10.0-11.8 s moment. Spans shorter than minDurationSeconds (0.4) and scores below
        // minScore (0.25) are dropped. Marker writing works as in detect_shot_cuts, under kind
        // 'audio_moment'.
        Register("detect_audio_moments",
            Annotate("Detect Audio Moments", readOnly: false, destructive: true, idempotent: false, openWorld: false),
            """Detect loudness-jump excitement moments in an audio/video asset or per track on the active timeline on-device (cached by media hash). Read-only unless writeMarkers=true, which writes or replaces 'audio_moment' range markers in one undoable step without cutting clips; use inspect_audio for overall LUFS/peak measurement or detect_beats for musical tempo. Returns scored ranges per track.""",
            ObjectSchema(
                Obj(
                    ("mediaRef", Prop("string", "Audio or video asset ID to analyze. Omit (or pass timeline: true) to analyze the active timeline. Mutually exclusive with timeline: true and trackIndex.")),
                    ("timeline", Prop("boolean", "Analyze the active timeline when true (default when mediaRef is omitted). Mutually exclusive with mediaRef.")),
                    ("trackIndex", Prop("integer", "Optional audio track index on the active timeline to analyze alone. Mutually exclusive with mediaRef.")),
                    ("perTrack", Prop("boolean", "When analyzing the timeline without trackIndex, score each audio track separately (true, default) or as one combined mix (false).")),
                    ("minScore", Prop("number", "Minimum normalized score (0-1) required to keep a detected moment (default 0.25).")),
                    ("minDurationSeconds", Prop("number", "Minimum audio moment duration in seconds (>= 0, default 0.4).")),
                    ("mergeGapSeconds", Prop("number", "Merge adjacent peaks separated by at most this many seconds (>= 0, default 1.0).")),
                    ("maxResults", Prop("integer", "Optional maximum number of top-scored moments to return (1-2000).")),
                    ("writeMarkers", Prop("boolean", "When true, writes scored 'audio_moment' range markers onto the active timeline without cutting clips (default false).")),
                    ("replaceExistingKind", Prop("boolean", "When writeMarkers is true, replaces prior 'audio_moment' markers in one undo step without touching manual markers or other kinds (default true).")))));

        // Exactly one example source is used: exampleMediaRef with an optional exampleTimeSeconds,
        // or exampleImagePath. The target is mediaRef, the timeline, or, with both omitted, all
        // local visual media. sampleFps runs 0.1-10 with a default of 2.0, so a 60-second clip
        // yields about 120 sampled frames. exampleImagePath reads a file outside the project and
        // needs user consent in Ask mode. Markers are written as 'visual_match'.
        Register("find_similar_frames",
            Annotate("Find Similar Frames", readOnly: false, destructive: true, idempotent: false, openWorld: false),
            """Find frames visually similar to a reference image or library frame across one asset, the active timeline, or all visual library media on-device via SigLIP 2 (with perceptual-hash fallback, cached by media hash). Read-only unless writeMarkers=true, which writes or replaces 'visual_match' markers in one undoable step without cutting clips; use search_media for text queries. Returns scored match ranges.""",
            ObjectSchema(
                Obj(
                    ("mediaRef", Prop("string", "Optional target visual asset ID. Omit both mediaRef and timeline to search all locally available visual media. Mutually exclusive with timeline: true.")),
                    ("timeline", Prop("boolean", "When true, searches visual clips placed on the active timeline and reports timeline frames. Mutually exclusive with mediaRef.")),
                    ("exampleMediaRef", Prop("string", "Library video or image asset ID supplying the example frame. Supply exactly one of exampleMediaRef or exampleImagePath.")),
                    ("exampleTimeSeconds", Prop("number", "Source timestamp in seconds within exampleMediaRef (>= 0, default 0). Cannot be combined with exampleImagePath.")),
                    ("exampleImagePath", Prop("string", "Absolute local path to a reference image file. Mutually exclusive with exampleMediaRef/exampleTimeSeconds. Requires user consent in In-App Chat and external MCP Ask mode.")),
                    ("minScore", Prop("number", "Optional minimum normalized similarity score (0-1).")),
                    ("sampleFps", Prop("number", "Frame sampling rate in frames per second (0.1-10, default 2.0).")),
                    ("maxResults", Prop("integer", "Optional maximum number of top-scored match ranges to return (1-500).")),
                    ("writeMarkers", Prop("boolean", "When true, writes scored 'visual_match' markers onto the active timeline without cutting clips (default false).")),
                    ("replaceExistingKind", Prop("boolean", "When writeMarkers is true, replaces prior 'visual_match' markers in one undo step without touching manual markers or other kinds (default true).")))));

        // Each entry schema is the Merge of its own fields with TextStyleProperties() and
        // TextAnimationProperties(), wrapped by ObjectSchema with startFrame, endFrame and content
        // required. The helpers are called again wherever the same fields appear, since a JsonNode
        // can have only one parent. Spans are half-open and may not overlap. 0-90 and 90-150 on
        // one track fit together, while 0-90 and 60-150 are refused. trackIndex is all-or-nothing,
        // as in add_clips.
        Register("add_texts",
            Annotate("Add Text Clips", readOnly: false, destructive: false, idempotent: false, openWorld: false),
            """Create one or more styled title or overlay text clips on the active timeline in one undoable step. Use add_captions for speech-synced subtitles, update_text to edit existing text clips, or add_clips for video/audio/image media. Either set trackIndex on every entry (unlocked video tracks) or omit trackIndex on every entry to auto-create a shared new top video track; refuses mixed trackIndex or overlapping spans (never overwrites). Returns updated timeline summary and created clip IDs.""",
            ObjectSchema(
                Obj(
                    ("entries", new JsonObject
                    {
                        ["type"] = "array",
                        ["description"] = "One or more text clips to create atomically (each requires startFrame, endFrame, and content).",
                        ["items"] = ObjectSchema(
                            Merge(
                                Obj(
                                    ("trackIndex", Prop("integer", "Optional unlocked video track index. Set on every entry or omit on every entry to auto-create a shared top video track.")),
                                    ("startFrame", Prop("integer", "Inclusive start frame in project frames (>= 0).")),
                                    ("endFrame", Prop("integer", "Exclusive end frame in project frames (> startFrame).")),
                                    ("content", Prop("string", "Visible text string to render.")),
                                    ("transform", new JsonObject
                                    {
                                        ["type"] = "object",
                                        ["description"] = "Optional 0-1 normalized canvas box placement (centerX, centerY, width, height).",
                                        ["properties"] = TextBoxTransformProperties()
                                    })),
                                TextStyleProperties(),
                                TextAnimationProperties()),
                            ["startFrame", "endFrame", "content"])
                    })),
                ["entries"]));

        // Both the top level and each batch entry merge TextStyleProperties() and
        // TextAnimationProperties(), so the same style fields are valid in either place. entries
        // patches clip by clip, while clipIds or captionGroupId apply the top-level fields to
        // every target. No field is required, so the schema accepts either shape and the rule
        // against mixing them is carried by the text. Rewriting 150 caption clips is one call with
        // 150 entries and one undo step.
        Register("update_text",
            Annotate("Update Text Clips", readOnly: false, destructive: false, idempotent: true, openWorld: false),
            """Update existing text clips or a captionGroupId in one undoable step; use add_texts to create new titles or apply_style to apply a saved style preset. BATCH MODE (for translating, rewriting, fixing spelling, or restyling multiple caption/text clips): call get_timeline with captionDetail:true, then pass entries: [{clipId, content?, transform?, ...style, animation?, highlightColor?, ...}] in ONE update_text call so 60-200+ caption clips update atomically in a single undo step instead of per-clip calls. Use either entries OR (clipIds / captionGroupId with top-level patch fields), not both. Returns updated timeline summary.""",
            ObjectSchema(
                Merge(
                    Obj(
                        ("entries", new JsonObject
                        {
                            ["type"] = "array",
                            ["description"] = "Batch per-clip updates applied atomically in one undo step (handles 200+ caption clips in a single call). Cannot be combined with clipIds, captionGroupId, or top-level text fields.",
                            ["items"] = ObjectSchema(
                                Merge(
                                    Obj(
                                        ("clipId", Prop("string", "Text clip ID to update.")),
                                        ("content", Prop("string", "Replacement text.")),
                                        ("transform", new JsonObject
                                        {
                                            ["type"] = "object",
                                            ["description"] = "Optional 0-1 normalized canvas box placement (centerX, centerY, width, height).",
                                            ["properties"] = TextBoxTransformProperties()
                                        })),
                                    TextStyleProperties(),
                                    TextAnimationProperties()),
                                ["clipId"])
                        }),
                        ("clipIds", new JsonObject
                        {
                            ["type"] = "array",
                            ["items"] = new JsonObject { ["type"] = "string" },
                            ["description"] = "Text clip IDs to patch with the top-level fields (mutually exclusive with entries)."
                        }),
                        ("captionGroupId", Prop("string", "Caption group ID to patch all clips in that group (mutually exclusive with entries).")),
                        ("content", Prop("string", "Replacement text applied to targeted clips.")),
                        ("transform", new JsonObject
                        {
                            ["type"] = "object",
                            ["description"] = "Optional 0-1 normalized canvas box placement applied to targeted clips.",
                            ["properties"] = TextBoxTransformProperties()
                        })),
                    TextStyleProperties(),
                    TextAnimationProperties())));

        // The top-level fields merge with the shared text style and animation properties.
        // subtitleMediaRef switches to placing SRT/VTT cues and must be sent alone. For
        // transcribed captions, maxWords and maxCharacters bound each clip, so maxWords=4 splits
        // an eight-word phrase into at least two clips. maximumGapSeconds (0-2, default 0.5)
        // closes gaps up to that length. censorProfanity is listed but rejected on this platform.
        Register("add_captions",
            Annotate("Add Captions", readOnly: false, destructive: false, idempotent: false, openWorld: false),
            """Generate timed caption text clips on the active timeline in one undoable step, either by transcribing spoken audio on-device with Whisper (free, no credits) or by placing cues from an imported SRT/VTT asset via subtitleMediaRef (exclusive with all other arguments). Use add_texts for manual titles, update_text to edit existing captions, or get_transcript to read speech without adding clips. Creates a new captionGroupId without replacing existing captions (trackIndex overrides speech-track auto-detection). Returns {captionsCreated, captionGroupId, transcriptionSource, skipped}.""",
            ObjectSchema(
                Merge(
                    Obj(
                        ("language", Prop("string", "Optional BCP-47 language tag for on-device Whisper (e.g. 'en').")),
                        ("transform", new JsonObject
                        {
                            ["type"] = "object",
                            ["description"] = "Optional caption box position and rotation on the 0-1 normalized canvas.",
                            ["properties"] = Obj(
                                ("centerX", Prop("number", "Horizontal center on the 0-1 normalized canvas (default 0.5).")),
                                ("centerY", Prop("number", "Vertical center on the 0-1 normalized canvas (0 = top, 1 = bottom).")),
                                ("rotation", Prop("number", "Rotation in degrees, clockwise.")))
                        }),
                        ("textCase", Prop("string", "Caption letter casing (default 'auto').", "auto", "upper", "lower")),
                        ("censorProfanity", Prop("boolean", "Rejected on Windows Whisper (Apple Speech only).")),
                        ("maxWords", Prop("integer", "Maximum words per caption clip (>= 1).")),
                        ("maxCharacters", Prop("integer", "Maximum characters per caption clip (>= 1).")),
                        ("maximumGapSeconds", Prop("number", "Close gaps up to this many seconds (0-2, default 0.5).")),
                        ("trackIndex", Prop("integer", "Caption only this audio/video track index instead of auto-detecting the track with the most speech.")),
                        ("subtitleMediaRef", Prop("string", "SRT/VTT library asset ID to place as captions. Cannot be combined with any other argument."))),
                    TextStyleProperties(),
                    TextAnimationProperties())));

        // Takes no arguments. It reads the installed font families through DirectWrite, so the
        // list depends on the machine. A fontName stored in a style preset may therefore be
        // missing on another computer.
        Register("list_fonts",
            Annotate("List System Fonts", readOnly: true, destructive: false, idempotent: true, openWorld: false),
            """List installed DirectWrite system font family names available for text clips and captions (fontName in add_texts, update_text, add_captions, save_text_style). Read-only and machine-local. Returns {fonts: [...]}.""",
            ObjectSchema());

        // Has three modes. Individual knobs merge into each clip's grade, reset=true clears before
        // applying knobs, and color alone pastes a whole grade. EffectRange builds the range
        // wording from an effect id and param key, so the text follows that lookup rather than
        // fixed literals. Neutral values differ per knob: exposure 0, contrast 1, saturation 1,
        // temperature 6500. shadowsHue=240 with shadowsAmount=0.2 pushes shadows slightly blue.
        // Each curve merges CurvePoints() with its own description, and each hueCurves target
        // requires targetHue.
        Register("apply_color",
            Annotate("Apply Color Grade", readOnly: false, destructive: false, idempotent: true, openWorld: false),
            """Author, merge, or reset a color grade on one or more video/image clips in one undoable step. Use inspect_color to measure scopes first or apply_effect for non-color effects. Individual knobs merge into each clip's current grade (set reset=true to clear prior color adjustments first, or pass `color` alone to replace the entire grade; hueCurves replaces existing hue curves). Refuses audio/text clips and locked tracks. Returns updated timeline summary.""",
            ObjectSchema(
                Obj(
                    ("clipIds", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Video or image clip IDs to grade atomically."
                    }),
                    ("reset", Prop("boolean", "When true, clears existing color adjustments before applying any supplied knobs (cannot be combined with `color`).")),
                    ("color", new JsonObject
                    {
                        ["type"] = "object",
                        ["description"] = "Complete grade object to paste and replace the clip's existing color stack (cannot be combined with individual knobs or reset)."
                    }),
                    ("exposure", Prop("number", $"EV, {EffectRange("color.exposure", "ev")} (0 = neutral).")),
                    ("contrast", Prop("number", $"{EffectRange("color.contrast", "amount")} (1 = neutral).")),
                    ("saturation", Prop("number", $"{EffectRange("color.saturation", "amount")} (1 = neutral, 0 = grey).")),
                    ("vibrance", Prop("number", $"{EffectRange("color.vibrance", "amount")} (0 = neutral).")),
                    ("temperature", Prop("number", $"Kelvin, {EffectRange("color.temperature", "temperature")}; higher is warmer, 6500 (D65) is no shift.")),
                    ("tint", Prop("number", $"{EffectRange("color.temperature", "tint")}; positive is greener, negative more magenta.")),
                    ("highlights", Prop("number", $"{EffectRange("color.highlightsShadows", "highlights")} (0 = neutral).")),
                    ("shadows", Prop("number", $"{EffectRange("color.highlightsShadows", "shadows")} (0 = neutral).")),
                    ("blacks", Prop("number", $"Black point, {EffectRange("color.blacksWhites", "blacks")} (0 = neutral).")),
                    ("whites", Prop("number", $"White point, {EffectRange("color.blacksWhites", "whites")} (0 = neutral).")),
                    ("shadowsHue", Prop("number", "Shadow color push hue, degrees 0-360 (0 red, 120 green, 240 blue). Use with shadowsAmount.")),
                    ("shadowsAmount", Prop("number", "Shadow color push strength, 0-1 (0 = none).")),
                    ("shadowsLum", Prop("number", $"Shadow lift, {EffectRange("color.wheels", "lift_m")} (0 = neutral).")),
                    ("midsHue", Prop("number", "Midtone color push hue, degrees 0-360. Use with midsAmount.")),
                    ("midsAmount", Prop("number", "Midtone color push strength, 0-1 (0 = none).")),
                    ("midsGamma", Prop("number", $"Midtone gamma, {EffectRange("color.wheels", "gamma_m")} (1 = neutral).")),
                    ("highsHue", Prop("number", "Highlight color push hue, degrees 0-360. Use with highsAmount.")),
                    ("highsAmount", Prop("number", "Highlight color push strength, 0-1 (0 = none).")),
                    ("highsGain", Prop("number", $"Highlight gain, {EffectRange("color.wheels", "gain_m")} (1 = neutral).")),
                    ("masterCurve", Merge(CurvePoints(), Obj(("description", "Luma tone curve: [x, y] points, input to output, 0-1.")))),
                    ("redCurve", Merge(CurvePoints(), Obj(("description", "Red channel curve: [x, y] points 0-1.")))),
                    ("greenCurve", Merge(CurvePoints(), Obj(("description", "Green channel curve: [x, y] points 0-1.")))),
                    ("blueCurve", Merge(CurvePoints(), Obj(("description", "Blue channel curve: [x, y] points 0-1.")))),
                    ("hueCurves", new JsonObject
                    {
                        ["type"] = "object",
                        ["description"] = "Secondary correction by source hue; replaces any existing hue curves.",
                        ["properties"] = Obj(
                            ("targets", new JsonObject
                            {
                                ["type"] = "array",
                                ["description"] = "Per-hue secondary color target adjustments.",
                                ["items"] = ObjectSchema(
                                    Obj(
                                        ("targetHue", Prop("number", "Source hue to act on, degrees 0-360.")),
                                        ("hueShift", Prop("number", "Hue rotation, -30..30 degrees.")),
                                        ("satScale", Prop("number", "Saturation multiplier, 0..2 (1 = neutral).")),
                                        ("lumShift", Prop("number", "Lightness shift, -0.5..0.5."))),
                                    new[] { "targetHue" })
                            }))
                    }),
                    ("lut", new JsonObject
                    {
                        ["type"] = "object",
                        ["description"] = "Optional .cube 3D LUT file and blend intensity.",
                        ["properties"] = Obj(
                            ("path", Prop("string", "Path to a .cube LUT file.")),
                            ("strength", Prop("number", $"Mix, {EffectRange("color.lut", "intensity")} (default 1).")))
                    })),
                ["clipIds"]));

        // The description is concatenated so that EffectCatalog() can splice the effect list into
        // it when the tool is registered. Effects merge by type: sending one entry updates that
        // effect and leaves the rest, while remove deletes by type id. position is a zero-based
        // final index, so 0 places the effect ahead of all others. Out-of-range params are
        // clamped. An unknown key or a color.* type is refused, leaving color work to apply_color.
        // Flagged destructive because remove deletes effects.
        Register("apply_effect",
            Annotate("Apply Video Effects", readOnly: false, destructive: true, idempotent: true, openWorld: false),
            "Add, update, or remove non-color visual effects on video/image clips in one undoable step " +
                "(use apply_color for color grading or list_effects to inspect schemas). " +
                "Merges by type: each effect you pass is added or updated, others stay; optional position sets the final stack index. " +
                "Params are clamped to their range; omitted ones keep their current value or default. " +
                "An unknown param or a color.* type is refused. " +
                "Effects, type (name): param min..max (default): " + EffectCatalog() + ". " +
                "Returns updated timeline summary.",
            ObjectSchema(
                Obj(
                    ("clipIds", new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Video or image clip IDs to modify atomically." }),
                    ("effects", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = ObjectSchema(
                            Obj(
                                ("type", Prop("string", "Effect type ID from the list above.")),
                                ("params", Obj(("type", "object"), ("description", "Param values keyed by name."))),
                                ("enabled", Prop("boolean", "Default true; false bypasses the effect without removing it.")),
                                ("position", Prop("integer", "Optional zero-based final index. Omit to keep an existing effect where it is, or to insert a new effect at its catalog position."))),
                            ["type"]),
                        ["description"] = "Effect entries to add or update by type ID."
                    }),
                    ("remove", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Effect type IDs to delete from the clips."
                    })),
                ["clipIds"]));

        // Takes no arguments. Each entry names the tool it belongs to, apply_effect or
        // apply_color, the same split apply_effect enforces by refusing color.* types. Each entry
        // also lists the param keys and ranges those tools accept.
        Register("list_effects",
            Annotate("List Built-in Effects", readOnly: true, destructive: false, idempotent: true, openWorld: false),
            """List every built-in effect with its ID, display name, category, target tool (apply_effect or apply_color), and parameter schemas (key, min, max, default) from EffectRegistry. Read-only; call before apply_effect or apply_color when verifying supported parameter keys and ranges.""",
            ObjectSchema());

        // clipId or mediaRef must be supplied, though the schema marks neither as required.
        // atFrame is a project frame with clipId and a source frame with mediaRef. When it is
        // omitted the midpoint is sampled, so a clip spanning 100-299 is measured near frame 200.
        // clipId measures after the grade and mediaRef before it. reference adds referenceGap, the
        // scope differences against another asset.
        Register("inspect_color",
            Annotate("Inspect Color Scopes", readOnly: true, destructive: false, idempotent: true, openWorld: false),
            """Measure numeric color scopes (lumaBlack, lumaWhite, lumaMean, warmCool, greenMagenta, saturation) of a graded timeline clip or raw media asset, and optionally compare against a reference asset. Read-only; use inspect_timeline to visually view a rendered PNG frame or apply_color to adjust the grade. Supply clipId or mediaRef (required; omit atFrame to sample the clip's midpoint). Returns {subject, lumaBlack, lumaWhite, lumaMean, warmCool, greenMagenta, saturation, referenceGap?}.""",
            ObjectSchema(
                Obj(
                    ("clipId", Prop("string", "Placed timeline clip ID to measure after its color grade (supply clipId or mediaRef).")),
                    ("mediaRef", Prop("string", "Library media asset ID to measure ungraded source frames (supply clipId or mediaRef).")),
                    ("atFrame", Prop("integer", "Optional project frame (with clipId) or source frame (with mediaRef); defaults to the subject's midpoint.")),
                    ("reference", Prop("string", "Optional reference mediaRef to compute delta scope values in referenceGap.")))));

        // The selectors are clipId, mediaRef or trackIndex. With none set, the full timeline mix
        // is measured before master limiting, and a video clipId selects its linked audio. The
        // range is half-open, so startFrame=0 with endFrame=300 at 30 fps measures ten seconds.
        // compareTrackIndex needs a different trackIndex, and reports the median RMS difference in
        // dB over windows where both lanes are active.
        Register("inspect_audio",
            Annotate("Inspect Audio Loudness", readOnly: true, destructive: false, idempotent: true, openWorld: false),
            """Measure loudness and peak metrics of the audible timeline mix (before master limiting), or one clip, audio track, or source asset. Read-only; use detect_beats for musical tempo, detect_audio_moments for excitement peaks, or duck_audio/denoise_audio to modify audio. Returns LUFS, loudness range, RMS, true peak, clipping, silence spans, and optional compareTrackIndex RMS difference over a half-open frame range.""",
            ObjectSchema(
                Obj(
                    ("clipId", Prop("string", "Measure this placed clip using its mix settings. A video clip selects its linked audio.")),
                    ("mediaRef", Prop("string", "Measure the unedited source using the project frame rate and source-relative frames.")),
                    ("trackIndex", Prop("integer", "Measure this audio lane alone. Omit all selectors for the full timeline.")),
                    ("compareTrackIndex", Prop("integer", "Concurrent music bed lane. Requires a distinct dialogue trackIndex. Reports the median active-window RMS difference in dB.")),
                    ("startFrame", Prop("integer", "First frame to measure (inclusive). Defaults to the start of the selected subject.")),
                    ("endFrame", Prop("integer", "First frame after the range. Defaults to the end of the selected subject.")))));

        // clipIds is required and must name audio clips. A video clip id is refused, unlike
        // inspect_audio, which follows a video clip to its linked audio. strength runs from 0 to
        // 1. The noise reduction is applied when audio is decoded, so enabled=false bypasses it
        // and source files are left as they are.
        Register("denoise_audio",
            Annotate("Denoise Audio Clips", readOnly: false, destructive: false, idempotent: true, openWorld: false),
            """Enable, adjust, or disable non-destructive Windows audio noise reduction on one or more audio clips in one undoable step (applied at decode time; never modifies source files). Use duck_audio to lower background music under dialogue, inspect_audio to measure loudness, or remove_silence to cut dead air. Refuses non-audio clips (such as video clips), missing clipIds, or locked tracks. Returns {enabled, strength, clips} plus updated timeline summary.""",
            ObjectSchema(
                Obj(
                    ("clipIds", new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Audio clip IDs to apply or toggle non-destructive denoise on (audio clips only)." }),
                    ("strength", Prop("number", "Noise-reduction amount from 0 (none) to 1 (strongest).")),
                    ("enabled", Prop("boolean", "True activates denoise on the listed clips; false bypasses it without deleting the clip."))),
                ["clipIds"]));

        // voiceTrack, bgTrack and reductionDb are required. reductionDb is read as a magnitude, so
        // -12 and 12 both lower the background by 12 dB, about a quarter of its amplitude
        // (10^(-12/20) ≈ 0.25). Volume ramps down over attack (default 0.12 s) and back up over
        // release (default 0.30 s) around audible voice coverage. Existing volume keyframes on
        // ducked clips are replaced, so a hand-made volume curve on those clips is lost.
        Register("duck_audio",
            Annotate("Duck Background Audio", readOnly: false, destructive: false, idempotent: true, openWorld: false),
            """Write non-destructive attack/release volume-ducking keyframes on clips in a background audio track wherever clips on voiceTrack are audible, in one undoable step. Use denoise_audio for noise cleanup or set_keyframes for custom volume curves. Replaces existing volume keyframes on the ducked background clips; fails if track indices are out of range or tracks are locked. Returns {voiceTrack, bgTrack, reductionDb, attack, release, source, voiceIntervals, clipsDucked}.""",
            ObjectSchema(
                Obj(
                    ("voiceTrack", Prop("integer", "Audio or video track index carrying the dialogue/voice clips.")),
                    ("bgTrack", Prop("integer", "Background music/ambience audio track index to attenuate under voice.")),
                    ("reductionDb", Prop("number", "Attenuation depth during voice coverage in dB (negative or positive magnitude).")),
                    ("attack", Prop("number", "Fade-down attack time in seconds (default 0.12).")),
                    ("release", Prop("number", "Fade-up release time in seconds (default 0.30).")),
                    ("source", Prop("string", "What counts as voice: auto, the audible voice-clip coverage (the only source on Windows).", "auto"))),
                ["voiceTrack", "bgTrack", "reductionDb"]));

        // Has only an optional type filter. openWorld is true because it reports the configured
        // generation models rather than project state. Its output of model ids, settings schemas,
        // input roles and quote-first flags feeds quote_image, quote_media and the BYOK generate
        // tools.
        Register("list_models",
            Annotate("List AI Models", readOnly: true, destructive: false, idempotent: true, openWorld: true),
            "List configured AI generation models and their supported " +
                "operations, option schemas (`settings`), input roles (`inputs`), " +
                "and whether quote-first pricing is required. Read-only and free of " +
                "credits; call before quote_image, quote_media, or BYOK " +
                "generate_* tools to discover valid model IDs and setting values. " +
                "Omit `type` to list all categories. Returns " +
                "{loaded, configured, models, note?, demo?}.",
            ObjectSchema(
                Obj(
                    ("type", Prop("string", "Optional model category filter; omit to list all categories.", "video", "image", "audio", "upscale")))));

        // Takes no arguments. It reports the signed-in state and the cached balance without a
        // network refresh, which is why openWorld is false here while every generate and quote
        // tool is marked true.
        Register("get_credit_balance",
            Annotate("Get Hosted Credit Balance", readOnly: true, destructive: false, idempotent: true, openWorld: false),
            "Return whether the user is signed in to a Dalrenor hosted account " +
                "and their cached hosted credit balance without triggering a " +
                "network refresh or spending credits. Call before proposing hosted " +
                "generations alongside quote_image or quote_media. Returns " +
                "{signedIn, availableCredits, totalCredits, reservedCredits, nextExpiry?, note?}.",
            ObjectSchema());

        // Two call shapes share one schema. Hosted calls require quoteId, and the quote already
        // binds prompt, settings and inputs, so any of those sent here must match it. BYOK and
        // demo calls use prompt and direct fields such as duration and the reference arrays.
        // maxCredits caps spend, so a 40-credit quote with maxCredits=30 fails at submit. The
        // result is a placeholder mediaRef to poll through get_media.
        Register("generate_video",
            Annotate("Generate AI Video", readOnly: false, destructive: false, idempotent: false, openWorld: true),
            "Start an async AI video generation and add a placeholder asset to " +
                "the project library. It costs the user real money with a real " +
                "provider (Dalrenor credits when hosted, their own provider's bill on " +
                "their key), so call it only after the user says yes to your proposal. " +
                "Hosted generation is quote-only: call quote_media first, show its " +
                "credits in the proposal, and pass its quoteId; the quote binds prompt, " +
                "settings and inputs. BYOK and demo take direct arguments (use " +
                "generate_image for stills or generate_audio for audio). Returns " +
                "{mediaRef, status}; poll get_media until generationStatus clears.",
            ObjectSchema(
                Obj(
                    ("prompt", Prop("string", "Text description. Required for BYOK and demo; with a quoteId it may be omitted, or must match the quote.")),
                    ("name", Prop("string", "Optional library display name.")),
                    ("model", Prop("string", "Model ID from list_models.")),
                    ("duration", Prop("integer", "Duration in seconds (BYOK and demo; hosted durations are quote_media settings).")),
                    ("operation", Prop("string", "Must match the quoted operation when given.")),
                    ("aspectRatio", Prop("string", "Aspect ratio (e.g. '16:9', '9:16').")),
                    ("resolution", Prop("string", "Output resolution preset.")),
                    ("startFrameMediaRef", Prop("string", "Start frame mediaRef.")),
                    ("endFrameMediaRef", Prop("string", "End frame mediaRef.")),
                    ("sourceVideoMediaRef", Prop("string", "Source video mediaRef.")),
                    ("referenceImageMediaRefs", new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Optional library image asset IDs used as visual references (BYOK/demo)." }),
                    ("referenceVideoMediaRefs", new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Optional library video asset IDs used as motion/style references (BYOK/demo)." }),
                    ("referenceAudioMediaRefs", new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Optional library audio asset IDs used as audio references (BYOK/demo)." }),
                    ("quoteId", Prop("string", "Accepted quote_media id. Required for hosted generation.")),
                    ("maxCredits", Prop("integer", "Optional accepted spend cap; the submit fails when the quote exceeds it.")),
                    ("settings", Obj(("type", "object"), ("description", "Must match the quoted settings when given."))),
                    ("inputs", MediaInputs("Must match the quoted inputs when given.")),
                    ("folder", Prop("string", "Optional destination library folder path.")))));

        // model and operation are required. prompt may be empty only for operations driven by
        // inputs alone. Inputs are ordered role and mediaRef pairs built by MediaInputs. Quoting
        // uploads the referenced inputs, which is why the tool is open-world and not read-only
        // though it spends nothing. Any change to model, operation, prompt, settings or inputs
        // needs a new quote before generate_video, generate_audio or upscale_media accepts it.
        Register("quote_media",
            Annotate("Quote Hosted Media Generation", readOnly: false, destructive: false, idempotent: false, openWorld: true),
            "Price a hosted video, audio, or upscale generation without spending " +
                "credits (uploads referenced inputs to the hosted gateway to compute " +
                "exact pricing). Call list_models first to pick valid model/operation/settings; " +
                "use quote_image for image " +
                "generation or edits. Pass the returned quoteId to generate_video, " +
                "generate_audio, or upscale_media after the user agrees; any model, " +
                "operation, prompt, settings, or input change needs a fresh quote. " +
                "Free to cancel until rendering starts. Returns {quoteId, credits, expiresAt}.",
            ObjectSchema(
                Obj(
                    ("model", Prop("string", "Hosted media model ID from list_models.")),
                    ("operation", Prop("string", "Media operation.", "text_to_video", "image_to_video", "reference_to_video", "video_edit", "motion_control", "lip_sync", "text_to_music", "video_to_music", "text_to_sfx", "video_to_sfx", "text_to_speech", "dubbing", "audio_isolation", "text_to_audio", "upscale_video", "upscale_image")),
                    ("prompt", Prop("string", "Text description. May be empty only for input-only operations.")),
                    ("settings", Obj(("type", "object"), ("description", "Dalrenor option names to values; unknown names are rejected."))),
                    ("inputs", MediaInputs("Ordered {role, mediaRef} inputs. Roles: first_frame, last_frame, reference_image, source_video, source_audio."))),
                ["model", "operation"]));

        // Follows generate_video's two shapes. Hosted calls need a quoteId from quote_image, while
        // BYOK and demo take prompt and direct options. maskMediaRef applies only to mask-capable
        // hosted operations. Hosted edits of an existing image belong to edit_image, which accepts
        // quote_image quotes as well.
        Register("generate_image",
            Annotate("Generate AI Image", readOnly: false, destructive: false, idempotent: false, openWorld: true),
            "Start an async AI image generation and add a placeholder asset to the " +
                "project library. It costs the user real money with a real provider " +
                "(Dalrenor credits when hosted, their own provider's bill on their key), " +
                "so call it only after the user says yes to your proposal. Hosted " +
                "generation is quote-only: call quote_image first, show its credits in " +
                "the proposal, and pass its quoteId. BYOK and demo take direct arguments " +
                "(use edit_image for hosted image edits or generate_video for video). " +
                "Returns {mediaRef, status}; poll get_media until generationStatus clears.",
            ObjectSchema(
                Obj(
                    ("prompt", Prop("string", "Text description. Required for BYOK and demo; with a quoteId it may be omitted, or must match the quote.")),
                    ("name", Prop("string", "Optional library display name.")),
                    ("model", Prop("string", "Model ID from list_models.")),
                    ("aspectRatio", Prop("string", "Aspect ratio (e.g. '16:9', '1:1').")),
                    ("resolution", Prop("string", "Output resolution preset.")),
                    ("quality", Prop("string", "Quality tier.")),
                    ("settings", Obj(("type", "object"), ("description", "Hosted Dalrenor option names to values; unknown names are rejected."))),
                    ("referenceMediaRefs", new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Optional library image asset IDs used as visual references." }),
                    ("maskMediaRef", Prop("string", "Mask asset ID (hosted mask-capable operations).")),
                    ("quoteId", Prop("string", "Accepted quote_image id. Required for hosted generation.")),
                    ("maxCredits", Prop("integer", "Optional accepted spend cap; the submit fails when the quote exceeds it.")),
                    ("folder", Prop("string", "Optional destination library folder path.")))));

        // prompt and model are required, and operation chooses between generate_image and
        // edit_image, the two tools that accept the resulting quoteId. aspectRatio, resolution and
        // quality are older names for the matching entries in settings. referenceMediaRefs carries
        // source images as well as references, since an edit needs at least one source bound in
        // the quote.
        Register("quote_image",
            Annotate("Quote Hosted Image Generation", readOnly: false, destructive: false, idempotent: false, openWorld: true),
            "Price a hosted image generation or image edit without spending credits " +
                "(uploads any source images to compute exact pricing). Call list_models " +
                "first for valid image models; use quote_media for video, audio, or " +
                "upscaling. Pass the returned quoteId to generate_image or edit_image " +
                "after the user agrees; any prompt, model, operation, settings, or " +
                "source change needs a fresh quote. Free to cancel until rendering starts. " +
                "Returns {quoteId, credits, expiresAt}.",
            ObjectSchema(
                Obj(
                    ("prompt", Prop("string", "Text description of the image or edit.")),
                    ("model", Prop("string", "Hosted image model ID from list_models.")),
                    ("operation", Prop("string", "Image operation.", "generate_image", "edit_image")),
                    ("settings", Obj(("type", "object"), ("description", "Dalrenor option names to values; unknown names are rejected."))),
                    ("aspectRatio", Prop("string", "Legacy alias for the aspect_ratio setting.")),
                    ("resolution", Prop("string", "Legacy alias for the resolution setting.")),
                    ("quality", Prop("string", "Legacy alias for the quality setting.")),
                    ("referenceMediaRefs", new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Library image asset IDs used as source or reference images." }),
                    ("maskMediaRef", Prop("string", "Mask asset ID (mask-capable operations)."))),
                ["prompt", "model"]));

        // Only quoteId is required. prompt, model, settings, referenceMediaRefs and maskMediaRef
        // must each match the quote when given. name and folder only decide where the result lands
        // in the library. A quote with no bound source image cannot be used for an edit, and
        // maxCredits caps spend as in the other generate tools.
        Register("edit_image",
            Annotate("Edit Image with AI", readOnly: false, destructive: false, idempotent: false, openWorld: true),
            "Start an async hosted AI image edit from an accepted quote_image quote " +
                "(use generate_image for text-to-image from scratch). It spends the " +
                "user's Dalrenor credits, so call it only after the user says yes to a " +
                "proposal that showed the quote's credits. Edit needs at least one " +
                "source image bound in the quote. Returns {mediaRef, status}; poll " +
                "get_media until generationStatus clears.",
            ObjectSchema(
                Obj(
                    ("quoteId", Prop("string", "Accepted quote_image id.")),
                    ("maxCredits", Prop("integer", "Optional accepted spend cap; the submit fails when the quote exceeds it.")),
                    ("prompt", Prop("string", "Must match the quoted prompt when given.")),
                    ("model", Prop("string", "Must match the quoted model when given.")),
                    ("name", Prop("string", "Optional library display name.")),
                    ("settings", Obj(("type", "object"), ("description", "Must match the quoted settings when given."))),
                    ("referenceMediaRefs", new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Must match the quoted source/reference asset IDs when given." }),
                    ("maskMediaRef", Prop("string", "Must match the quoted mask when given.")),
                    ("folder", Prop("string", "Optional destination library folder path."))),
                ["quoteId"]));

        // mediaRef is optional. With it, one placeholder resumes. Without it, every unfinished
        // hosted generation for the account resumes, including ones whose project is not open.
        // Marked idempotent because resuming starts no new job and spends no credits again.
        Register("resume_generation",
            Annotate("Resume Pending Generations", readOnly: false, destructive: false, idempotent: true, openWorld: true),
            "Resume a hosted generation that is still pending, rendering, or " +
                "recovering without starting a new job or spending credits again. " +
                "Use cancel_generation to abort an in-flight job instead. Pass " +
                "mediaRef to resume one placeholder, or omit it to resume every " +
                "unfinished generation for this account, including ones whose " +
                "project is not open. Returns resumed job status.",
            ObjectSchema(
                Obj(
                    ("mediaRef", Prop("string", "Placeholder asset id. Omit to resume every unfinished hosted generation.")))));

        // mediaRef is required and is the placeholder id a generate tool returned. Cancelling is
        // free only while a hosted job is still pending. Jobs already rendering, recovering or
        // landed are reported with their real status instead.
        Register("cancel_generation",
            Annotate("Cancel Generation Job", readOnly: false, destructive: true, idempotent: true, openWorld: true),
            "Cancel an in-flight AI generation job by its placeholder mediaRef " +
                "(use resume_generation to continue a paused/recovering job " +
                "instead). Hosted jobs are free to cancel while pending; jobs " +
                "already rendering, recovering, or landed are reported honestly " +
                "without pretending cancellation was free. Returns cancellation status.",
            ObjectSchema(
                Obj(
                    ("mediaRef", Prop("string", "Placeholder asset id of the generation job to cancel."))),
                ["mediaRef"]));

        // Follows generate_video's hosted and BYOK split, with the quote coming from quote_media.
        // Several fields belong to one family only: voice to text-to-speech, instrumental to music
        // models, and videoSourceMediaRef to scoring a video. lyrics and styleInstructions each
        // belong to a single provider. prompt is needed only for speech and text-to-music, so a
        // video-to-music call can rest on videoSourceMediaRef.
        Register("generate_audio",
            Annotate("Generate AI Audio", readOnly: false, destructive: false, idempotent: false, openWorld: true),
            "Start an async AI audio generation: text-to-speech, text-to-music, " +
                "SFX, or video-to-music. It costs the user real money with a real " +
                "provider (Dalrenor credits when hosted, their own provider's bill on " +
                "their key), so call it only after the user says yes to your proposal. " +
                "Hosted generation is quote-only: call quote_media first, show its " +
                "credits in the proposal, and pass its quoteId; the quote binds prompt, " +
                "settings and inputs. BYOK and demo take direct arguments. " +
                "Returns {mediaRef, status}; poll get_media until generationStatus clears.",
            ObjectSchema(
                Obj(
                    ("prompt", Prop("string", "Required for TTS and text-to-music.")),
                    ("name", Prop("string", "Optional library display name.")),
                    ("model", Prop("string", "Model ID from list_models.")),
                    ("voice", Prop("string", "TTS only voice name.")),
                    ("operation", Prop("string", "Must match the quoted operation when given.")),
                    ("lyrics", Prop("string", "MiniMax only lyrics.")),
                    ("styleInstructions", Prop("string", "Gemini TTS only delivery instructions.")),
                    ("instrumental", Prop("boolean", "Music models only.")),
                    ("duration", Prop("integer", "Length in seconds (BYOK and demo; hosted lengths are quote_media settings).")),
                    ("videoSourceMediaRef", Prop("string", "Score this video asset.")),
                    ("quoteId", Prop("string", "Accepted quote_media id. Required for hosted generation.")),
                    ("maxCredits", Prop("integer", "Optional accepted spend cap; the submit fails when the quote exceeds it.")),
                    ("settings", Obj(("type", "object"), ("description", "Must match the quoted settings when given."))),
                    ("inputs", MediaInputs("Must match the quoted inputs when given.")),
                    ("folder", Prop("string", "Optional destination library folder path.")))));

        // For hosted calls mediaRef may be omitted because the quote already names the source, and
        // if sent it must be that source. For BYOK and demo, mediaRef is required. There is no
        // prompt field, which fits quote_media allowing an empty prompt for input-only operations.
        Register("upscale_media",
            Annotate("Upscale Media with AI", readOnly: false, destructive: false, idempotent: false, openWorld: true),
            "Upscale an existing video or image asset to higher resolution. It " +
                "costs the user real money with a real provider (Dalrenor credits when " +
                "hosted, their own provider's bill on their key), so call it only " +
                "after the user says yes to your proposal. Hosted generation is " +
                "quote-only: call quote_media first, show its credits in the proposal, " +
                "and pass its quoteId; mediaRef must then be the quoted source. BYOK " +
                "and demo take direct arguments. " +
                "Returns {mediaRef, status}; poll get_media until generationStatus clears.",
            ObjectSchema(
                Obj(
                    ("mediaRef", Prop("string", "Asset ID to upscale. Required for BYOK and demo; with a quoteId it may be omitted, or must be the quoted source.")),
                    ("model", Prop("string", "Upscaler model ID from list_models.")),
                    ("operation", Prop("string", "Must match the quoted operation when given.")),
                    ("quoteId", Prop("string", "Accepted quote_media id. Required for hosted generation.")),
                    ("maxCredits", Prop("integer", "Optional accepted spend cap; the submit fails when the quote exceeds it.")),
                    ("settings", Obj(("type", "object"), ("description", "Must match the quoted settings when given."))),
                    ("inputs", MediaInputs("Must match the quoted inputs when given.")))));

        // Compatibility alias where type picks image or video and routes to generate_image or
        // generate_video for BYOK or demo only. It has no quoteId or maxCredits field, so hosted
        // credit jobs go through the quoted tools instead. type and prompt are the required
        // fields.
        Register("generate_google",
            Annotate("Generate Media (BYOK/Demo Alias)", readOnly: false, destructive: false, idempotent: false, openWorld: true),
            "Compatibility Windows alias routing to generate_image or generate_video ONLY for BYOK (Convex/HTTP) or demo generation — do NOT use for hosted Dalrenor credits (prefer generate_image/generate_video with quote_image/quote_media instead). Not a Google cloud generation API. " +
                "On BYOK it bills the user's own provider, so call it only after the user says yes to your proposal. " +
                "Returns {mediaRef, status}.",
            ObjectSchema(
                Obj(
                    ("type", Prop("string", "Media type.", "image", "video")),
                    ("prompt", Prop("string", "Prompt details.")),
                    ("model", Prop("string", "Model ID from list_models.")),
                    ("aspectRatio", Prop("string", "Aspect ratio.")),
                    ("resolution", Prop("string", "Resolution quality preset.", "720p", "1080p", "2k", "4k")),
                    ("name", Prop("string", "Optional display name.")),
                    ("folder", Prop("string", "Destination folder path."))),
                ["type", "prompt"]));

        // Text styling: apply presets to clips, save presets to user
        // settings (shared across projects), and inspect the persisted
        // style data.

        Register("apply_style",
            Annotate("Apply Text Style", readOnly: false, destructive: false, idempotent: true, openWorld: false),
            """Apply a saved text style preset from list_text_styles onto existing text clips (by clipIds) or a caption group (by captionGroupId) in one undoable step. Use update_text for custom ad-hoc text edits, save_text_style to store a preset, or apply_color/apply_effect for video styling. Overwrites style properties (font, size, weight, color, alignment, outline, fill) on targeted text clips while keeping their text content and timing; fails if styleId or target clips are not found. Returns {styleId, styleName} and updated timeline summary.""",
            ObjectSchema(
                Obj(
                    ("styleId", Prop("string", "Saved text style preset ID or name from list_text_styles.")),
                    ("clipIds", new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Text clip IDs to style (supply clipIds and/or captionGroupId)."
                    }),
                    ("captionGroupId", Prop("string", "Caption group ID whose text clips will receive the style (supply clipIds and/or captionGroupId)."))),
                ["styleId"]));

        // name is required and matched case-insensitively, so 'Lower Third' overwrites 'lower
        // third'. The schema merges name and the optional sources with TextStyleProperties().
        // clipIds or captionGroupId supply a base style, and then the top-level style fields
        // override it. Presets live in user storage, so they outlast any one project and are
        // outside its undo stack.
        Register("save_text_style",
            Annotate("Save Text Style Preset", readOnly: false, destructive: false, idempotent: true, openWorld: false),
            """Save a named text style preset in persistent user storage (shared across all projects; not on the project undo stack). Use apply_style to apply a saved preset, update_text for one-off clip edits, or list_text_styles/remove_text_style to inspect or delete presets. Optionally pass clipIds or captionGroupId to copy an existing clip's style as the base before applying top-level overrides; overwrites any existing preset with the same name (case-insensitive). Returns {status, id, name}.""",
            ObjectSchema(
                Merge(
                    Obj(
                        ("name", Prop("string", "Preset name (overwrites any existing preset with the same name, case-insensitive).")),
                        ("clipIds", new JsonObject
                        {
                            ["type"] = "array",
                            ["items"] = new JsonObject { ["type"] = "string" },
                            ["description"] = "Optional existing text clip ID(s) to sample base styling from before applying field overrides."
                        }),
                        ("captionGroupId", Prop("string", "Optional caption group ID to sample base styling from before applying field overrides."))),
                    TextStyleProperties()),
                ["name"]));

        // Takes no arguments. It returns only id, name, fontName and fontSize per preset, enough
        // to pick a styleId for apply_style or remove_text_style.
        Register("list_text_styles",
            Annotate("List Text Styles", readOnly: true, destructive: false, idempotent: true, openWorld: false),
            """List all saved reusable text style presets stored in user settings across projects. Read-only; call before apply_style or remove_text_style, or use save_text_style to create/update a preset. Returns {styles: [{id, name, fontName, fontSize}]}.""",
            ObjectSchema());

        // styleId accepts either the preset's id or its name. Deletion is outside the project undo
        // stack, and text clips styled earlier keep their current properties.
        Register("remove_text_style",
            Annotate("Delete Text Style Preset", readOnly: false, destructive: true, idempotent: false, openWorld: false),
            """Permanently delete a saved text style preset from user storage by ID or name (not undoable via Ctrl+Z). Use list_text_styles to find IDs or save_text_style to update a preset. Does not alter existing text clips already styled with the preset; fails if not found. Returns {status, removed}.""",
            ObjectSchema(
                Obj(
                    ("styleId", Prop("string", "Preset ID or name from list_text_styles to delete."))),
                ["styleId"]));

        // Export presets: save, list, and remove named export
        // configurations stored in user settings, shared across projects.

        Register("save_export_preset",
            Annotate("Save Export Preset", readOnly: false, destructive: false, idempotent: true, openWorld: false),
            """Save a named export configuration in persistent user storage (shared across all projects; not on the project undo stack) for reuse with export_project or validate_timeline. Use export_project to render immediately or list_export_presets/remove_export_preset to inspect or delete presets. Overwrites any existing preset with the same name (case-insensitive). Returns {status, id, name, quality, proresProfile, bitrateMbps, customWidth, customHeight, warnings?}.""",
            ObjectSchema(
                Obj(
                    ("name", Prop("string", "Preset name (overwrites any existing preset with the same name, case-insensitive).")),
                    ("audio", ExportAudioSchema()),
                    ("codec", Prop("string", "Video codec.", "H.264", "H.265", "ProRes", "HEVC 10-bit HDR")),
                    ("quality", Prop("string", "Target visual quality across all non-ProRes encoders (x264, x265, NVENC, AMF, QSV, OpenH264). Default 'standard'. Ignored when bitrateMbps is set; for ProRes use proresProfile.", "standard", "high", "maximum")),
                    ("proresProfile", Prop("string", "ProRes profile ('proxy', 'lt', '422', 'hq', '4444'). Default 'hq'. Used when codec is ProRes.", "proxy", "lt", "422", "hq", "4444")),
                    ("resolution", Prop("string", "Output resolution preset.", "720p", "1080p", "2K", "4K", "Match Timeline")),
                    ("customWidth", Prop("integer", "Optional custom output width in pixels (even, 2-7680). Supply together with customHeight.")),
                    ("customHeight", Prop("integer", "Optional custom output height in pixels (even, 2-7680). Supply together with customWidth.")),
                    ("maxRenderQuality", Prop("boolean", "Deprecated alias for quality='maximum'; ignored when quality is specified. Prefer quality ('standard', 'high', 'maximum').")),
                    ("maxBitDepth", Prop("boolean", "Deprecated compatibility flag; no longer switches the codec. Pass codec='HEVC 10-bit HDR' explicitly for 10-bit HLG output (converted from the 8-bit SDR render).")),
                    ("bitrateMbps", Prop("number", "Optional target average video bitrate in Mbps (0.1-1000) for non-ProRes codecs. Overrides quality."))),
                ["name"]));

        // Takes no arguments. Each preset comes back with its full set of encode fields, so a
        // caller can compare them with export_project arguments before passing the preset id or
        // name there.
        Register("list_export_presets",
            Annotate("List Export Presets", readOnly: true, destructive: false, idempotent: true, openWorld: false),
            """List saved reusable export presets from user settings. Read-only; inspect saved settings before calling export_project or remove_export_preset, or use save_export_preset to store one. Returns {presets: [{id, name, codec, resolution, quality, proresProfile, customWidth, customHeight, audio, bitrateMbps}]}.""",
            ObjectSchema());

        // presetId accepts either the preset's id or its name. Deletion is outside the undo stack
        // and leaves files already exported untouched.
        Register("remove_export_preset",
            Annotate("Delete Export Preset", readOnly: false, destructive: true, idempotent: false, openWorld: false),
            """Permanently delete a saved export preset from user storage by ID or name (not undoable via Ctrl+Z). Use list_export_presets to find IDs or save_export_preset to overwrite a preset. Does not affect prior exports; fails if not found. Returns {status, removed}.""",
            ObjectSchema(
                Obj(
                    ("presetId", Prop("string", "Preset ID or name from list_export_presets to delete."))),
                ["presetId"]));

        // Project templates: snapshot the open project as a reusable
        // template, list templates on disk.

        Register("save_project_template",
            Annotate("Save Project Template", readOnly: false, destructive: false, idempotent: true, openWorld: false),
            """Save a frozen snapshot of the currently open project (timelines, settings, and manifest) as a reusable template in persistent user storage (not on the project undo stack). Use new_project with `template` to create a project from it, or list_project_templates/remove_project_template to inspect or delete templates. Overwrites any existing template with the same name. Returns {status, name, path}.""",
            ObjectSchema(
                Obj(
                    ("name", Prop("string", "Template name (overwrites any existing template with the same sanitized name)."))),
                ["name"]));

        // Lists user-saved templates on disk, each with name, path and modifiedUtc; built-in
        // presets are not included. A name missing from this list makes new_project fail without
        // creating a project.
        Register("list_project_templates",
            Annotate("List Project Templates", readOnly: true, destructive: false, idempotent: true, openWorld: false),
            """List user-saved project templates stored on disk (does not include built-in presets). Read-only; call before new_project (with `template`) or remove_project_template, or use save_project_template to save one. Returns {templates: [{name, path, modifiedUtc}]}.""",
            ObjectSchema());

        // name is required and comes from list_project_templates. Deletion cannot be undone, and
        // projects created earlier from the template are not changed.
        Register("remove_project_template",
            Annotate("Delete Project Template", readOnly: false, destructive: true, idempotent: false, openWorld: false),
            """Permanently delete a user-saved project template from disk by name (not undoable via Ctrl+Z). Use list_project_templates to inspect saved names or save_project_template to update one. Does not affect existing projects already created from the template; fails if not found. Returns {status, removed}.""",
            ObjectSchema(
                Obj(
                    ("name", Prop("string", "Template name from list_project_templates to delete."))),
                ["name"]));

        // category and summary are required; details and severity are optional. It writes a local
        // JSON file under the user's feedback folder and does not touch the open project, hence
        // openWorld false. The description tells callers to leave out secrets and user media, and
        // details asks for paraphrased context.
        Register("send_feedback",
            Annotate("Send Feedback", readOnly: false, destructive: false, idempotent: false, openWorld: false),
            """Record an agent limitation, bug report, or UX suggestion as a local JSON file under ~/.dalrenor/feedback (no remote upload on Windows; never modifies the open project). Do not include secrets or user media. Returns {status, stored, note}.""",
            ObjectSchema(
                Obj(
                    ("category", Prop("string", "Feedback classification.", "missing_capability", "wrong_result", "confusing_ux", "failure", "suggestion")),
                    ("summary", Prop("string", "One-line summary of the issue or suggestion.")),
                    ("details", Prop("string", "Optional paraphrased context and reproduction notes.")),
                    ("severity", Prop("string", "Optional impact severity.", "low", "medium", "high"))),
                ["category", "summary"]));

        // id is required and must be one of the ids listed under # Skills in the system prompt; an
        // unknown id fails. Read-only and idempotent, it returns the skill's markdown instructions
        // for use before a multi-step edit.
        Register("read_skill",
            Annotate("Read Editing Skill", readOnly: true, destructive: false, idempotent: true, openWorld: false),
            """Load the full markdown instructions for one editing skill listed under # Skills in the system prompt. Read-only; call when a user request matches a listed skill before executing complex multi-step edits. Fails if the skill id is unknown. Returns the skill text.""",
            ObjectSchema(
                Obj(
                    ("id", Prop("string", "Skill ID from the # Skills list."))),
                ["id"]));
    }
}
