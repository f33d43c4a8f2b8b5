/*
 * Builds the catalogue of tools an MCP client can call. Each Register call pairs a tool name with
 * the text a client model reads and a JSON Schema for its arguments, all built from
 * System.Text.Json.Nodes objects. InitializeTools makes these calls one after another, with no
 * branching or state of its own. ObjectSchema, Prop, Arr and Merge build the schema pieces, and
 * ExportAudioSchema, TextStyleProperties, TextBoxTransformProperties, CurvePoints, MediaInputs,
 * EffectRange and EffectCatalog supply pieces shared by several tools, called again at each use.
 * The schemas carry only types, allowed-value lists and required names, so the ranges, defaults,
 * refusals and mutual exclusions in the descriptions are not checked here.
 */
using System.Text.Json.Nodes;

namespace Dalrenor.Mcp;

public static partial class McpToolRegistry
{
    /// <summary>
    /// Registers every tool in one straight pass of Register calls. Each schema node is created
    /// inside the call that uses it, and shared pieces come from a fresh helper call each time
    /// rather than a stored instance. This matters because a JsonNode that already has a parent
    /// cannot be added to a second one; System.Text.Json throws InvalidOperationException if you
    /// try. Keep that rule when you move a repeated fragment, such as the aspect-ratio or animation
    /// lists, into a shared helper.
    /// </summary>
    private static void InitializeTools()
    {
        // Called with no arguments, ObjectSchema describes an argument object with no listed
        // properties. list_markers, list_transitions, undo, redo, list_fonts and the other
        // no-argument tools use the same form. The result gives the project ids that open_project,
        // close_project and manage_project accept.
        Register("get_projects", "List the user's known projects, most recently opened first. Returns projects, active project.", ObjectSchema());
        // The schema has no required list, so an empty argument object, or one giving name, id and
        // path together, passes it. Choosing among the three identifiers, and refusing a call that
        // gives none, rests with the tool and not with the schema.
        Register("open_project", "Open a project and make it the active one. Identify it by name, id, or path.", ObjectSchema(new JsonObject {
            ["name"] = Prop("string", "Project name, matched case-insensitively."),
            ["id"] = Prop("string", "Project id from get_projects."),
            ["path"] = Prop("string", "Filesystem path to a .dalrenor or .palmier package.")
        }));
        // The frame rate can be given two ways: fps alone, typed number so 23.976 validates, or
        // the integer pair fpsNumerator and fpsDenominator. For NTSC 29.97 the exact pair is 30000
        // over 1001, which is 29.97003 frames per second, and fps may then be given as 30, the
        // rounded value. The fps, aspectRatio and quality texts are repeated word for word in
        // manage_project and set_project_settings, so change all three together.
        Register("new_project", "Create a new project in the user's Dalrenor folder and make it active.", ObjectSchema(new JsonObject {
            ["name"] = Prop("string", "Project name. Defaults to 'Untitled Project'."),
            ["template"] = Prop("string", "Optional saved project template name. A name that is not a saved template fails without creating a project."),
            ["fps"] = Prop("number", "Whole rate (1-120) or 23.976, 29.97, 59.94. With an exact pair, fps may be the rounded integer."),
            ["fpsNumerator"] = Prop("integer", "Exact project frame rate numerator. Supply with fpsDenominator."),
            ["fpsDenominator"] = Prop("integer", "Exact project frame rate denominator. Use 1001 for NTSC."),
            ["dropFrame"] = Prop("boolean", "Use drop-frame timecode at 29.97 or 59.94 (default true for these rates)."),
            ["aspectRatio"] = Prop("string", "Optional canvas aspect ratio.", new[] { "16:9", "9:16", "1:1", "4:3", "2.4:1", "9:14" }),
            ["quality"] = Prop("string", "Optional resolution preset.", new[] { "720p", "1080p", "2K", "4K" })
        }));
        // Takes the same name, id and path trio as open_project, again with nothing required. That
        // is why an empty object is a valid call here, and the description makes it mean the
        // active project.
        Register("close_project", "Save and close an open project. Omit all arguments to close the active project.", ObjectSchema(new JsonObject {
            ["name"] = Prop("string", "Project name."),
            ["id"] = Prop("string", "Project id from get_projects."),
            ["path"] = Prop("string", "Filesystem path to a .dalrenor or .palmier package.")
        }));
        // The description is four string literals joined with +, which the compiler folds into one
        // constant. Only action is required, and the schema does not tie fields to actions. For
        // example, {"action":"open"} with no name, id or path passes validation, and aspectRatio
        // sent with action "close" is not rejected here. The "Create only." prefixes are text for
        // the model, not constraints.
        Register("manage_project", "List, open, create, or close Dalrenor projects for this MCP session. " +
            "Set `action` to: `list` for known projects plus session-active and visible state; " +
            "`open` with a name, id from list, or .dalrenor/.palmier path; `create` with an optional name and initial fps/aspectRatio/quality; or `close` to save and close the session project, optionally targeting another open project by name/id/path. " +
            "Opening or creating changes only this session's target. Closing always completes a final save first. This tool never deletes projects or files.", ObjectSchema(new JsonObject {
            ["action"] = Prop("string", "Project operation.", new[] { "list", "open", "create", "close" }),
            ["name"] = Prop("string", "Project name. For open/close, matched case-insensitively; for create, defaults to 'Untitled Project'."),
            ["id"] = Prop("string", "Project id returned by action='list'. Used by open or close."),
            ["path"] = Prop("string", "Filesystem path to a .dalrenor or .palmier package. Used by open or close."),
            ["fps"] = Prop("number", "Whole rate (1-120) or 23.976, 29.97, 59.94. With an exact pair, fps may be the rounded integer."),
            ["fpsNumerator"] = Prop("integer", "Exact project frame rate numerator. Supply with fpsDenominator."),
            ["fpsDenominator"] = Prop("integer", "Exact project frame rate denominator. Use 1001 for NTSC."),
            ["dropFrame"] = Prop("boolean", "Use drop-frame timecode at 29.97 or 59.94 (default true for these rates)."),
            ["aspectRatio"] = Prop("string", "Create only. Optional canvas aspect ratio.", new[] { "16:9", "9:16", "1:1", "4:3", "2.4:1", "9:14" }),
            ["quality"] = Prop("string", "Create only. Optional resolution preset applied to the aspect ratio.", new[] { "720p", "1080p", "2K", "4K" }),
            ["template"] = Prop("string", "Create only. Optional saved project template name. A name that is not a saved template fails without creating a project.")
        }, new[] { "action" }));
        // None of the three fields is required, so an empty call asks for the whole timeline.
        // update_text's batch instructions depend on captionDetail: they tell the model to call
        // this first with captionDetail true to get the per-clip caption rows whose clipIds go
        // into update_text entries.
        Register("get_timeline", "Always call at the start of a session. Returns project settings, optional inFrame/outFrame range marks, tracks and clips.", ObjectSchema(new JsonObject {
            ["startFrame"] = Prop("integer", "Optional window start frame."),
            ["endFrame"] = Prop("integer", "Optional window end frame."),
            ["captionDetail"] = Prop("boolean", "Optional. True expands captionGroups into per-clip rows.")
        }));
        // startFrame, endFrame and maxFrames are independent optional integers. The rule that
        // maxFrames matters only when endFrame is set, and that omitting both frames means the
        // playhead, appears only in the text and is not expressed in the schema.
        Register("inspect_timeline", "See the composited timeline - what the user actually sees in the preview. With no frame given, it renders the playhead frame.", ObjectSchema(new JsonObject {
            ["startFrame"] = Prop("integer", "Project frame to render. Omit it and endFrame to render the playhead frame, what the user sees now."),
            ["endFrame"] = Prop("integer", "Optional sample end frame."),
            ["maxFrames"] = Prop("integer", "Frames to sample when endFrame is set.")
        }));
        // exportPresetId takes the same id-or-name values as export_project's preset and
        // remove_export_preset's presetId. Those values come from save_export_preset and
        // list_export_presets.
        Register("validate_timeline", "Pre-export safety scan of the active timeline - pure read-only inspection.", ObjectSchema(new JsonObject {
            ["exportPresetId"] = Prop("string", "Optional saved export preset id or name.")
        }));
        // from takes a timelineId. The ids come from the timelines list that get_media returns,
        // the same source set_active_timeline names. Leaving from out means no duplicate source is
        // given.
        Register("create_timeline", "Creates a timeline and switches to it.", ObjectSchema(new JsonObject {
            ["name"] = Prop("string", "Optional display name."),
            ["from"] = Prop("string", "Optional timelineId to duplicate.")
        }));
        // ObjectSchema's second argument is the list of required property names. Here
        // {"timelineId": "..."} is the only accepted shape, and an empty object fails validation.
        Register("set_active_timeline", "Switches the active timeline.", ObjectSchema(new JsonObject {
            ["timelineId"] = Prop("string", "Timeline id from get_media's timelines list.")
        }, new[] { "timelineId" }));
        // The canvas can be set by width and height in pixels or by the aspectRatio and quality
        // presets. The schema accepts both in one call. The six aspect ratios match new_project
        // and manage_project, while import_media's matte list adds "Project" and orders them
        // differently.
        Register("set_project_settings", "Change the project's frame rate, resolution, or aspect ratio.", ObjectSchema(new JsonObject {
            ["fps"] = Prop("number", "Whole rate (1-120) or 23.976, 29.97, 59.94. With an exact pair, fps may be the rounded integer."),
            ["fpsNumerator"] = Prop("integer", "Exact project frame rate numerator. Supply with fpsDenominator."),
            ["fpsDenominator"] = Prop("integer", "Exact project frame rate denominator. Use 1001 for NTSC."),
            ["dropFrame"] = Prop("boolean", "Use drop-frame timecode at 29.97 or 59.94 (default true for these rates)."),
            ["width"] = Prop("integer", "Canvas width in pixels."),
            ["height"] = Prop("integer", "Canvas height in pixels."),
            ["aspectRatio"] = Prop("string", "Preset aspect ratio.", new[] { "16:9", "9:16", "1:1", "4:3", "2.4:1", "9:14" }),
            ["quality"] = Prop("string", "Resolution quality preset.", new[] { "720p", "1080p", "2K", "4K" })
        }));
        // Marks are half-open: inFrame 100 with outFrame 250 covers frames 100 through 249, which
        // is 150 frames. With clipId the range is the clip's own [startFrame, endFrame). The
        // exclusions between clipId, clear and the frame fields are stated only in the
        // descriptions, because the schema uses no oneOf.
        Register("set_timeline_marks", "Sets or clears the timeline's In and Out range marks [inFrame, outFrame) in one undoable action. Marks are saved per timeline and used by range export.", ObjectSchema(new JsonObject {
            ["inFrame"] = Prop("integer", "Optional inclusive In mark frame (>= 0)."),
            ["outFrame"] = Prop("integer", "Optional exclusive Out mark frame (> 0, and > inFrame when both are set)."),
            ["clipId"] = Prop("string", "Optional clip id to mark [clip.startFrame, clip.endFrame). Mutually exclusive with inFrame, outFrame, and clear."),
            ["clear"] = Prop("string", "Clear existing marks ('in', 'out', or 'both'). Mutually exclusive with clipId.", new[] { "in", "out", "both" }),
            ["timelineId"] = Prop("string", "Optional timeline id. Defaults to the active timeline.")
        }));
        // The mode name `palmier` reads both .palmier and .dalrenor packages but always writes
        // .dalrenor. Modes other than video ignore every option whose text says "video mode only".
        Register("export_project", "Exports from the current project: video (H.264/H.265/ProRes/HEVC HDR), FCPXML, XMEML (xml), or self-contained dalrenor package (mode name `palmier` reads both, writes .dalrenor).", ObjectSchema(new JsonObject {
            ["mode"] = Prop("string", "Export mode.", new[] { "video", "xml", "fcpxml", "palmier" }),
            ["audio"] = ExportAudioSchema(),
            ["codec"] = Prop("string", "video mode codec.", new[] { "H.264", "H.265", "ProRes", "HEVC 10-bit HDR" }),
            ["quality"] = Prop("string", "video mode only. Target visual quality across all non-ProRes encoders (x264, x265, NVENC, AMF, QSV, OpenH264). Default 'standard'. Ignored when bitrateMbps is set; for ProRes use proresProfile.", new[] { "standard", "high", "maximum" }),
            ["proresProfile"] = Prop("string", "video mode with ProRes codec only. ProRes profile ('proxy', 'lt', '422', 'hq', '4444'). Default 'hq'. ProRes determines bitrate from the profile.", new[] { "proxy", "lt", "422", "hq", "4444" }),
            ["bitrateMbps"] = Prop("number", "video mode only (non-ProRes). Optional target average video bitrate in Mbps (0.1-1000). Overrides quality."),
            ["resolution"] = Prop("string", "Resolution.", new[] { "720p", "1080p", "2K", "4K", "Match Timeline" }),
            ["customWidth"] = Prop("integer", "video mode only. Custom output width in pixels (even, 2-7680). Supply together with customHeight; overrides resolution and fits the timeline inside the box."),
            ["customHeight"] = Prop("integer", "video mode only. Custom output height in pixels (even, 2-7680). Supply together with customWidth; overrides resolution and fits the timeline inside the box."),
            ["range"] = Prop("string", "video mode only. 'entire' exports the whole timeline (default when startFrame/endFrame are omitted); 'inToOut' exports the timeline's marked [inFrame, outFrame) range. Cannot be combined with startFrame or endFrame.", new[] { "entire", "inToOut" }),
            ["startFrame"] = Prop("integer", "video mode only. Optional half-open range start frame (>= 0). Defaults to 0 when only endFrame is given. Cannot be combined with range."),
            ["endFrame"] = Prop("integer", "video mode only. Optional half-open range end frame (exclusive, <= totalFrames). Defaults to totalFrames when only startFrame is given. Cannot be combined with range."),
            ["outputPath"] = Prop("string", "Optional destination. When omitted, a name not yet taken in ~/Downloads (<project>.<ext>, then <project> 2.<ext>, …). palmier mode adds .dalrenor to a new package's path (a .palmier suffix becomes .dalrenor) and replaces only an existing .dalrenor or .palmier package that holds project.json: any other folder, a file or a link is refused. The other modes refuse a folder or a link. No mode writes inside a .dalrenor or .palmier folder or the open project."),
            ["overwrite"] = Prop("boolean", "Default true. false refuses when the destination already exists, judged after palmier mode adds .dalrenor."),
            ["fcpxmlTarget"] = Prop("string", "fcpxml mode only.", new[] { "resolve", "fcp" }),
            ["timelineId"] = Prop("string", "Timeline to export (video/xml/fcpxml)."),
            ["preset"] = Prop("string", "Export preset id or name."),
            ["maxRenderQuality"] = Prop("boolean", "video mode only. Deprecated alias for quality='maximum'; ignored when quality is specified. Prefer quality ('standard', 'high', 'maximum')."),
            ["maxBitDepth"] = Prop("boolean", "video mode only. Deprecated compatibility flag; no longer switches the codec. Pass codec='HEVC 10-bit HDR' explicitly for 10-bit HLG output (converted from the 8-bit SDR render)."),
            ["preferHardware"] = Prop("boolean", "video mode only. Overrides the saved prefer-hardware-encode preference; NVENC/QSV/AMF when true, software encoders when false."),
            ["background"] = Prop("boolean", "video mode only. When true, queues the render and returns a jobId immediately; poll with manage_exports."),
            ["allowOfflineMedia"] = Prop("boolean", "video mode only. Default false: a timeline whose picture would be missing clips because their media is offline is refused, and the error names them. true exports anyway, like the editor's Export anyway: those parts of the picture are left blank, offlineMedia lists each offline file with the frame ranges (end exclusive) that use it, and missingPicture lists the clips the render dropped. A timeline with no picture left is still refused.")
        }));
        // width and height allow 2 to 7680, and unlike export_project's customWidth they are not
        // described as even. By the fit-inside rule the description states, a 1080x1920 timeline
        // in a 1280x720 box scales by 720/1920 = 0.375 to 405x720, leaving black bars at the
        // sides. A 1920x1080 timeline fills 1280x720 with no padding.
        Register("export_frame", "Exports a single composited timeline frame through the full-resolution export pipeline as PNG or JPEG, matching exported video colour. Defaults to the current playhead frame at timeline size and writes <project>_<timecode>.<ext> in ~/Downloads unless outputPath is given.", ObjectSchema(new JsonObject {
            ["frame"] = Prop("integer", "Optional project frame to export (>= 0). Omit to export the current playhead frame."),
            ["format"] = Prop("string", "Image format: 'png' (default, or inferred from outputPath extension) or 'jpeg'.", new[] { "png", "jpeg" }),
            ["width"] = Prop("integer", "Optional custom output width in pixels (2-7680). Supply together with height; fits the timeline inside the box with black padding when aspects differ (e.g. 1280x720 for a thumbnail)."),
            ["height"] = Prop("integer", "Optional custom output height in pixels (2-7680). Supply together with width."),
            ["outputPath"] = Prop("string", "Optional destination file path. When omitted, writes a free <project>_<timecode>.<ext> file in ~/Downloads. Never writes into a .dalrenor or .palmier folder, over a folder, or through a symbolic link."),
            ["overwrite"] = Prop("boolean", "Default true. false refuses when the destination already exists."),
            ["timelineId"] = Prop("string", "Optional timeline id to export from. Defaults to the active timeline."),
            ["allowOfflineMedia"] = Prop("boolean", "Default false: refuses when a visible clip at that frame is offline. true exports partial picture when at least one layer draws and lists dropped clips in missingPicture.")
        }));
        // Only action is required, so a cancel without jobId still passes the schema. The jobId
        // comes from an export_project call with background true, or from this tool's list action.
        Register("manage_exports", "List queued/running exports and their progress, or cancel one by jobId. An export queued with allowOfflineMedia also lists warnings, and missingPicture once it completes.", ObjectSchema(new JsonObject {
            ["action"] = Prop("string", "list or cancel.", new[] { "list", "cancel" }),
            ["jobId"] = Prop("string", "Required for cancel. A jobId from export_project (background) or manage_exports list.")
        }, new[] { "action" }));
        // frame is the only required field. The six colour names are repeated literally in
        // update_marker's list, so a new colour has to be added to both.
        Register("add_marker", "Adds a named marker to the active timeline at a given frame.", ObjectSchema(new JsonObject {
            ["frame"] = Prop("integer", "Project frame to place the marker at."),
            ["name"] = Prop("string", "Optional display name."),
            ["color"] = Prop("string", "Optional color.", new[] { "red", "orange", "yellow", "green", "blue", "purple" }),
            ["comment"] = Prop("string", "Optional longer note.")
        }, new[] { "frame" }));
        // Takes no arguments. The returned marker ids feed update_marker and remove_marker.
        Register("list_markers", "Lists every marker on the active timeline, sorted by frame.", ObjectSchema());
        // Only markerId is required, so any subset of frame, name, color and comment can be sent.
        // A call with markerId alone passes the schema with nothing to change.
        Register("update_marker", "Updates one or more fields of an existing marker on the active timeline.", ObjectSchema(new JsonObject {
            ["markerId"] = Prop("string", "Marker id."),
            ["frame"] = Prop("integer", "Optional new frame."),
            ["name"] = Prop("string", "Optional new name."),
            ["color"] = Prop("string", "Optional color.", new[] { "red", "orange", "yellow", "green", "blue", "purple" }),
            ["comment"] = Prop("string", "Optional comment.")
        }, new[] { "markerId" }));
        // markerId is required and comes from list_markers or add_marker.
        Register("remove_marker", "Deletes a marker from the active timeline.", ObjectSchema(new JsonObject {
            ["markerId"] = Prop("string", "Marker id.")
        }, new[] { "markerId" }));
        // The type list mixes video types (crossDissolve through wipe) with the audio types
        // constantPower and equalGain. Nothing in the schema pairs a type with the track kind. All
        // three of clipIdA, clipIdB and durationFrames are required.
        Register("add_transition", "Adds a transition at a cut on one track. Video defaults to crossDissolve. Audio defaults to constantPower and needs source handles on both clips.", ObjectSchema(new JsonObject {
            ["clipIdA"] = Prop("string", "The outgoing clip."),
            ["clipIdB"] = Prop("string", "The incoming clip."),
            ["type"] = Prop("string", "Optional transition type.", new[] { "crossDissolve", "fadeToBlack", "fadeToWhite", "slideLeft", "slideRight", "slideUp", "slideDown", "wipe", "constantPower", "equalGain" }),
            ["durationFrames"] = Prop("integer", "Length of the transition in project frames.")
        }, new[] { "clipIdA", "clipIdB", "durationFrames" }));
        // Takes no arguments. It supplies the transitionId values that update_transition and
        // remove_transition require.
        Register("list_transitions", "Lists every transition on the active timeline.", ObjectSchema());
        // The type list is a separate literal copy of add_transition's ten names, so adding a
        // transition type means editing both. Only transitionId is required, so type and
        // durationFrames can each be changed alone.
        Register("update_transition", "Updates the type and/or duration of an existing cut transition on the active timeline in one undoable action. Refuses locked tracks.", ObjectSchema(new JsonObject {
            ["transitionId"] = Prop("string", "Transition id from list_transitions."),
            ["type"] = Prop("string", "Optional new transition type.", new[] { "crossDissolve", "fadeToBlack", "fadeToWhite", "slideLeft", "slideRight", "slideUp", "slideDown", "wipe", "constantPower", "equalGain" }),
            ["durationFrames"] = Prop("integer", "Optional new length of the transition in project frames (> 0; clamped to available room).")
        }, new[] { "transitionId" }));
        // Needs only transitionId, as given by list_transitions.
        Register("remove_transition", "Deletes a transition from the active timeline.", ObjectSchema(new JsonObject {
            ["transitionId"] = Prop("string", "Transition id.")
        }, new[] { "transitionId" }));
        // ids is written out as a full array-of-strings node rather than through Prop, as every
        // list-valued field in this file is. The folder filter takes a slash-separated path such
        // as 'B-roll/Aerials', the same form organize_media creates.
        Register("get_media", "The library inventory: media assets (with folder path, colorLabel, tags, offline state), folders, and timelines.", ObjectSchema(new JsonObject {
            ["ids"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Optional asset ids filter." },
            ["folder"] = Prop("string", "Optional folder path filter (e.g. 'B-roll/Aerials'); includes descendants."),
            ["pending"] = Prop("boolean", "Optional. True returns only pending assets.")
        }));
        // Only mediaRef is required. With the overview grid's 6 tiles per row, a 36-tile
        // storyboard has 6 rows, and tileTimestamps runs row-major. So with 6 columns the tile at
        // zero-based row 2, column 1 is tileTimestamps[2 * 6 + 1] = tileTimestamps[13]. maxFrames
        // is ignored when overview is set.
        Register("inspect_media", "Look at a media asset before referencing or editing it: metadata, sample frames of video and images, and a transcript of spoken audio (sentence segments; subtitle assets return their cues). startSeconds/endSeconds scope the frames, the overview and the transcript; clipId also scopes the transcript to what that clip shows. A scoped call on a file not yet transcribed whole transcribes only that span, so spot-checks of long recordings take seconds. overview=true on a video returns one storyboard PNG of distinct moments instead of sample frames.", ObjectSchema(new JsonObject {
            ["mediaRef"] = Prop("string", "Asset ID."),
            ["clipId"] = Prop("string", "Optional clip ID; scopes the transcript to what the clip shows and reports its times in project frames."),
            ["maxFrames"] = Prop("integer", "Sample frame count, 1-8 (default 3). Ignored with overview."),
            ["startSeconds"] = Prop("number", "Source-time window start."),
            ["endSeconds"] = Prop("number", "Window end."),
            ["wordTimestamps"] = Prop("boolean", "Add word-level timestamps."),
            ["overview"] = Prop("boolean", "Video only: one storyboard PNG grid (up to 36 tiles, 6 per row) of visually distinct moments across the window, each tile labelled with its time. The result's overview object gives tileTimestamps (source seconds, row-major), columns, rows, tileWidth and tileHeight."),
            ["language"] = Prop("string", "Optional language tag.")
        }, new[] { "mediaRef" }));
        // Only query is required. scope accepts visual, spoken or both, and mediaRef narrows the
        // search to one asset.
        Register("search_media", "Search the media library by content: what's on screen (visual) and what's said (spoken).", ObjectSchema(new JsonObject {
            ["query"] = Prop("string", "Search query."),
            ["scope"] = Prop("string", "Search scope.", new[] { "visual", "spoken", "both" }),
            ["mediaRef"] = Prop("string", "Optional media ref filter."),
            ["limit"] = Prop("integer", "Optional limit.")
        }, new[] { "query" }));
        // source is a nested object with its own properties and no required list, so {"source":
        // {}} passes the schema. Only the matte sub-object names a required field, through
        // Arr("hex"). The top-level path, targetName and folderId are kept as legacy alternatives
        // beside source.path, name and folder. By the description, a 100 MB local copy or any url
        // import returns status 'downloading' and must be polled through get_media.
        Register("import_media", "Imports external media into the project's library. A local path is copied into the project by default, so the package stays self-contained; set source.reference true to record the file where it already is instead, which matters for very large sources. A url import, and the copy of a local file of 64 MB or more, run in the background and return {mediaRef, status:'downloading'}: poll get_media with ids:[mediaRef] until generationStatus clears ('failed: <reason>' means it did not land). Every other import finishes in the call and returns status:'ready'.", ObjectSchema(new JsonObject {
            ["source"] = new JsonObject {
                ["type"] = "object", ["description"] = "Source details.",
                ["properties"] = new JsonObject {
                    ["url"] = Prop("string", "HTTPS URL. The type comes from mimeType when set, else from the URL path's extension; with neither, the download runs inside the call."),
                    ["path"] = Prop("string", "Absolute local file or directory path. Directories mirror their folder structure into the library."),
                    ["bytes"] = Prop("string", "Base64 encoded bytes."),
                    ["matte"] = new JsonObject {
                        ["type"] = "object", ["description"] = "Solid color PNG matte generation.",
                        ["properties"] = new JsonObject {
                            ["hex"] = Prop("string", "Hex color."),
                            ["aspectRatio"] = Prop("string", "Aspect ratio.", new[] { "Project", "16:9", "9:16", "1:1", "4:3", "9:14", "2.4:1" })
                        },
                        ["required"] = Arr("hex")
                    },
                    ["mimeType"] = Prop("string", "Mime type."),
                    ["reference"] = Prop("boolean", "Local path only. True records the file where it already is (media.json external.absolutePath) instead of copying it into the project. The project stays small and the import is instant, but it is no longer self-contained: move or delete the original and the asset goes offline. Defaults to false (copy).")
                }
            },
            ["path"] = Prop("string", "Legacy absolute local path. Prefer source.path. Do not combine with source."),
            ["name"] = Prop("string", "Optional display name."),
            ["targetName"] = Prop("string", "Legacy alias of name."),
            ["folder"] = Prop("string", "Optional destination folder path."),
            ["folderId"] = Prop("string", "Legacy destination folder id. Prefer folder.")
        }));
        // Both mediaRef and path are required. Whether the path is absolute, exists and holds a
        // compatible media type is left to the tool, since the schema only types path as a string.
        Register("relink_media", "Relinks an existing library asset to a replacement local file path in one undoable action. Files inside the project's media/ folder stay portable (project-relative); files outside use an external reference. Re-probes metadata and rejects incompatible media types or non-existent/non-absolute paths. Requires user approval in In-App Chat and external MCP Ask mode.", ObjectSchema(new JsonObject {
            ["mediaRef"] = Prop("string", "Library asset ID to relink."),
            ["path"] = Prop("string", "Absolute local path to the replacement media file.")
        }, new[] { "mediaRef", "path" }));
        // Four independent arrays, none required, so one call can mix folder creation, moves,
        // renames and deletes. For example,
        // {"moves":[{"items":["a1","t2"],"into":"B-roll/Aerials"}]} moves two items into one
        // folder path. Each move must list items, and each rename needs both item and name,
        // through Arr.
        Register("organize_media", "Reorganizes the library in one undoable action: create nested folder paths ('A/B'), move assets/timelines/folders (with cycle checks), rename, or delete (timelines inside deleted folders reparent to root).", ObjectSchema(new JsonObject {
            ["createFolders"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
            ["moves"] = new JsonObject {
                ["type"] = "array", ["items"] = new JsonObject {
                    ["type"] = "object",
                    ["properties"] = new JsonObject {
                        ["items"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
                        ["into"] = Prop("string", "Destination folder path.")
                    },
                    ["required"] = Arr("items")
                }
            },
            ["renames"] = new JsonObject {
                ["type"] = "array", ["items"] = new JsonObject {
                    ["type"] = "object",
                    ["properties"] = new JsonObject { ["item"] = Prop("string", "Asset, timeline, or folder."), ["name"] = Prop("string", "New name.") },
                    ["required"] = Arr("item", "name")
                }
            },
            ["deletes"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } }
        }));
        // Each reorder entry requires only to, so the track can be picked by index or by trackId.
        // remove accepts mixed anyOf items, such as [2, {"trackId":"t7"}]. The legacy action, type
        // and trackIndex fields sit beside reorder, set and remove, and the schema doesn't keep
        // them apart.
        Register("manage_tracks", "Track-level operations in one undoable action: reorder, set flags, and remove.", ObjectSchema(new JsonObject {
            ["reorder"] = new JsonObject {
                ["type"] = "array", ["items"] = new JsonObject {
                    ["type"] = "object",
                    ["properties"] = new JsonObject { ["index"] = Prop("integer", "Track to move."), ["trackId"] = Prop("string", "Stable track id from get_timeline."), ["to"] = Prop("integer", "Destination index.") },
                    ["required"] = Arr("to")
                }
            },
            ["set"] = new JsonObject {
                ["type"] = "array", ["items"] = new JsonObject {
                    ["type"] = "object",
                    ["properties"] = new JsonObject {
                        ["index"] = Prop("integer", "Track to change."), ["trackId"] = Prop("string", "Stable track id from get_timeline."),
                        ["muted"] = Prop("boolean", "Mute/unmute."), ["hidden"] = Prop("boolean", "Hide/unhide."),
                        ["syncLocked"] = Prop("boolean", "Sync lock."), ["locked"] = Prop("boolean", "Lock/unlock track against clip edits and track removal.")
                    }
                }
            },
            ["remove"] = new JsonObject { ["type"] = "array", ["description"] = "Tracks to remove with their clips: a current track index, or {trackId} or {index}.", ["items"] = new JsonObject { ["anyOf"] = new JsonArray {
                Prop("integer", "Track index to remove."),
                new JsonObject { ["type"] = "object", ["properties"] = new JsonObject { ["index"] = Prop("integer", "Track index to remove."), ["trackId"] = Prop("string", "Stable track id from get_timeline.") } }
            } } },
            ["action"] = Prop("string", "Legacy operation. Prefer reorder, set, and remove.", new[] { "add", "remove" }),
            ["type"] = Prop("string", "Legacy track type for action=add."),
            ["trackIndex"] = Prop("integer", "Legacy track index for action=remove.")
        }));
        // Each entry needs mediaRef and startFrame. source is an unbounded number array with no
        // length limit here. The rule that trackIndex must be given on every entry or on none
        // spans the whole array, which JSON Schema properties cannot express, so it appears only
        // in the description.
        Register("add_clips", "Places one or more media assets on the timeline as a single undoable action; a clip overwrites what it covers on its track. When a video asset with audio is placed on a video track, a linked audio clip is automatically created on an audio track (an existing one if available, otherwise a new one); the pair shares a link group and one undo removes both. Set trackIndex on every entry, or omit it on every entry to auto-create one shared new video track (above the others) for visual entries and one shared new audio track for audio entries; mixing the two is refused. NESTING: mediaRef may also be a timelineId from get_timeline, which places that timeline as a nested clip (mediaType 'sequence') spanning the whole child, with a linked audio clip when the child has audio. A timeline that would contain itself, an empty timeline and an unknown id are refused.", ObjectSchema(new JsonObject {
            ["entries"] = new JsonObject {
                ["type"] = "array", ["items"] = new JsonObject {
                    ["type"] = "object",
                    ["properties"] = new JsonObject {
                        ["mediaRef"] = Prop("string", "ID of a media asset, or a timelineId to nest that timeline."),
                        ["trackIndex"] = Prop("integer", "Track index. Omit on every entry to place on new tracks."), ["startFrame"] = Prop("integer", "Timeline frame position."),
                        ["endFrame"] = Prop("integer", "Optional end frame."),
                        ["source"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "number" } }
                    },
                    ["required"] = Arr("mediaRef", "startFrame")
                }
            }
        }, new[] { "entries" }));
        // trackIndex, atFrame and entries are required at the top level, but each entry needs only
        // mediaRef. All entries share one insertion point, which is why the track and frame sit
        // outside the entries array.
        Register("insert_clips", "Inserts one or more media assets at a single point and RIPPLES. As in add_clips, a video asset with audio spawns a linked audio clip, and the push is applied to the audio track that clip lands on so the pair stays aligned. mediaRef may be a timelineId to nest that timeline, as in add_clips; an unknown id is refused. trackIndex is required: ripple needs an existing track.", ObjectSchema(new JsonObject {
            ["trackIndex"] = Prop("integer", "Track to insert into."), ["atFrame"] = Prop("integer", "Timeline frame where insertion begins."),
            ["entries"] = new JsonObject {
                ["type"] = "array", ["items"] = new JsonObject {
                    ["type"] = "object",
                    ["properties"] = new JsonObject {
                        ["mediaRef"] = Prop("string", "ID of a media asset, or a timelineId to nest that timeline."),
                        ["source"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "number" } }, ["durationFrames"] = Prop("integer", "Duration in frames.")
                    },
                    ["required"] = Arr("mediaRef")
                }
            }
        }, new[] { "trackIndex", "atFrame", "entries" }));
        // Each move needs only clipId, so toTrack and toFrame can each be left out to move a clip
        // in one dimension only. A move giving neither still passes the schema.
        Register("move_clips", "Moves clips to a track and/or frame. A time move shifts all linked members by the same delta, preserving split edits.", ObjectSchema(new JsonObject {
            ["moves"] = new JsonObject {
                ["type"] = "array", ["items"] = new JsonObject {
                    ["type"] = "object",
                    ["properties"] = new JsonObject { ["clipId"] = Prop("string", "Clip to move."), ["toTrack"] = Prop("integer", "Destination track index."), ["toFrame"] = Prop("integer", "Destination start frame.") },
                    ["required"] = Arr("clipId")
                }
            }
        }, new[] { "moves" }));
        // Each edit is built with ObjectSchema rather than a plain JsonObject, so it gets the same
        // object shape and required list as top-level arguments. For example,
        // {"clipId":"v1","side":"out","videoEdgeFrame":240,"audioEdgeFrame":252}: with out edges
        // exclusive, the picture ends on frame 239 and the audio runs 12 frames past it.
        Register("split_av_trim", "Trims a linked video/audio pair at independent absolute frame edges in one undoable batch. An out edge is exclusive. A roll also moves the touching neighbour on each edited lane.", ObjectSchema(new JsonObject {
            ["edits"] = new JsonObject { ["type"] = "array", ["items"] = ObjectSchema(new JsonObject {
                ["clipId"] = Prop("string", "Either member of a linked A/V pair."),
                ["side"] = Prop("string", "Edge to move.", new[] { "in", "out" }),
                ["videoEdgeFrame"] = Prop("integer", "New video edge in timeline frames."),
                ["audioEdgeFrame"] = Prop("integer", "New audio edge in timeline frames."),
                ["rollNeighbour"] = Prop("boolean", "Roll the adjacent clip on each changed lane (default false).")
            }, new[] { "clipId", "side" }) }
        }, new[] { "edits" }));
        // clipIds is required, but the array schema sets no minItems, so an empty list passes
        // validation.
        Register("remove_clips", "Removes one or more clips by ID.", ObjectSchema(new JsonObject {
            ["clipIds"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } }
        }, new[] { "clipIds" }));
        // Takes the same bare clipIds array as remove_clips. Each listed clip is handled on its
        // own, with skips reported rather than failing the call, as the description states.
        Register("restore_linked_audio", "Repairs timelines built before linked-audio partners existed: for every listed video clip whose media has audio and which has no linked audio clip yet, creates the audio partner add_clips would have made (same occupancy rule, never overwrites, one undo). Clips that need nothing are reported as skipped with a reason.", ObjectSchema(new JsonObject {
            ["clipIds"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } }
        }, new[] { "clipIds" }));
        // The minimum of two clips is stated in the array's own description only; the schema sets
        // no minItems on clipIds.
        Register("link_clips", "Links two or more clips into a shared link group in one undoable action (merges any prior groups). Refuses locked tracks.", ObjectSchema(new JsonObject {
            ["clipIds"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "At least two clip IDs to link." }
        }, new[] { "clipIds" }));
        // Only the listed ids are required. The description says unlocked clips that share their
        // link group are unlinked as well, so the effect can reach beyond the list.
        Register("unlink_clips", "Unlinks the listed clips (and every unlocked clip sharing their link group) in one undoable action. Refuses locked tracks.", ObjectSchema(new JsonObject {
            ["clipIds"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "One or more clip IDs to unlink." }
        }, new[] { "clipIds" }));
        // Each trim needs clipId, edge and toFrame, and the items use ObjectSchema like
        // split_av_trim. For a clip at startFrame 100 with durationFrames 50, edge "end" with
        // toFrame 130 leaves it 30 frames long. Only the start edge also moves startFrame and
        // trimStartFrame.
        Register("trim_clips", "Trims the start or end edge of one or more clips to an absolute timeline frame in one undoable action. Refuses locked tracks and duplicate clipIds.", ObjectSchema(new JsonObject {
            ["trims"] = new JsonObject {
                ["type"] = "array", ["description"] = "Edge trims to apply atomically.", ["items"] = ObjectSchema(new JsonObject {
                    ["clipId"] = Prop("string", "Clip ID to trim."), ["edge"] = Prop("string", "Which edge to move: start adjusts startFrame, durationFrames, and trimStartFrame; end adjusts durationFrames.", new[] { "start", "end" }), ["toFrame"] = Prop("integer", "Target absolute timeline frame for that edge.")
                }, new[] { "clipId", "edge", "toFrame" }) }
        }, new[] { "trims" }));
        // Two input forms share one schema with nothing required at the top. splits lists clipId
        // and atFrame pairs, each requiring both. Alternatively trackIndex plus frames cuts a
        // whole track at each frame.
        Register("split_clips", "Splits clips into two at one or more cut points.", ObjectSchema(new JsonObject {
            ["splits"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject { ["clipId"] = Prop("string", "Clip ID."), ["atFrame"] = Prop("integer", "Split frame.") }, ["required"] = Arr("clipId", "atFrame") } },
            ["trackIndex"] = Prop("integer", "Track to cut."), ["frames"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "integer" } }
        }));
        // Each range is an array of exactly two numbers, through minItems and maxItems of 2. The
        // items are typed number rather than integer, so seconds such as [2.5, 4.0] are accepted
        // with units "seconds" and a clipId. That clipId-or-trackIndex choice is stated in the
        // description only.
        Register("ripple_delete_ranges", "Cuts one or more ranges out and closes the gaps in one undoable action. Give exactly one of clipId or trackIndex. Linked clips stay together: every clip the cut trims or moves takes its partners (a video clip's linked audio, a multicam group's other clips) with it, cut by the same frames on their tracks. If a partner's track holds an unrelated clip inside a range, nothing is cut and the error names that clip. Answers removedFrames.", ObjectSchema(new JsonObject {
            ["trackIndex"] = Prop("integer", "Track index; ranges are project frames."), ["clipId"] = Prop("string", "Clip ID; ranges are clamped to the clip."),
            ["ranges"] = new JsonObject {
                ["type"] = "array", ["description"] = "Ranges to remove, each a [start, end] pair (end > start).",
                ["items"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "number" }, ["minItems"] = 2, ["maxItems"] = 2 }
            },
            ["units"] = Prop("string", "Ranges unit, default frames (project frames). seconds are the clip's source seconds and need clipId.", new[] { "seconds", "frames" }),
            ["ignoreSyncLockedTracks"] = new JsonObject {
                ["type"] = "array", ["description"] = "Accepted for Mac parity. Windows has no sync lock, so it has no effect.",
                ["items"] = new JsonObject { ["type"] = "integer" }
            }
        }, new[] { "ranges" }));
        // Only clipIds is required; every other field is an optional patch. Going by the speed
        // text, speed 2 on a 100-frame clip gives 50 frames unless durationFrames is also sent.
        // Transform uses 0-1 canvas units, so centerX 0.5 centres the box. Crop insets must keep
        // left+right and top+bottom below 1.
        Register("set_clip_properties", "Apply the same property values to one or more clips in one undoable action. Omitted fields keep their current value. Timing changes (durationFrames, trimStartFrame, trimEndFrame, speed) on a linked clip carry over to its linked partner, so a video clip and its audio stay in sync; per-clip fields (volume, opacity, transform, crop, fades, enabled, blendMode) don't propagate, and trim and speed are skipped for text partners. Timing fields are refused on multicam clips (switch angles with change_cam). Setting static volume, opacity, crop, or transform.rotation clears any keyframe track on that property. transform merges field by field in 0-1 normalized canvas coordinates (rotation in degrees clockwise); crop merges side by side in 0-1 source insets. Clips on a locked track are refused. Answers the changed clips and notes.", ObjectSchema(new JsonObject {
            ["clipIds"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
            ["durationFrames"] = Prop("integer", "New timeline length in frames (>= 1)."),
            ["trimStartFrame"] = Prop("integer", "Source frames trimmed from the start (>= 0)."),
            ["trimEndFrame"] = Prop("integer", "Source frames trimmed from the end (>= 0)."),
            ["speed"] = Prop("number", "Playback speed multiplier, 0.05 to 8. The timeline length is rescaled to keep the same source content (2x speed, half the frames), unless you also pass durationFrames. Nested timelines don't support retiming."),
            ["volume"] = Prop("number", "Volume 0-1. Clears the clip's volume keyframes."),
            ["opacity"] = Prop("number", "Opacity 0-1. Clears the clip's opacity keyframes."),
            ["transform"] = new JsonObject {
                ["type"] = "object", ["description"] = "Partial transform; omitted fields keep their current value.",
                ["properties"] = new JsonObject {
                    ["centerX"] = Prop("number", "0-1 horizontal center of the clip box."),
                    ["centerY"] = Prop("number", "0-1 vertical center of the clip box."),
                    ["width"] = Prop("number", "0-1 width as a fraction of the canvas."),
                    ["height"] = Prop("number", "0-1 height as a fraction of the canvas."),
                    ["rotation"] = Prop("number", "Rotation in degrees, clockwise. Clears the clip's rotation keyframes."),
                    ["flipHorizontal"] = Prop("boolean", "Mirror left to right."),
                    ["flipVertical"] = Prop("boolean", "Mirror top to bottom.")
                }
            },
            ["crop"] = new JsonObject {
                ["type"] = "object", ["description"] = "Partial edge crop insets (0-1 fractions of source; left+right < 1, top+bottom < 1). Omitted sides keep their current value; clears crop keyframes. Video/image/text clips only.",
                ["properties"] = new JsonObject {
                    ["top"] = Prop("number", "Top inset (0-1)."),
                    ["right"] = Prop("number", "Right inset (0-1)."),
                    ["bottom"] = Prop("number", "Bottom inset (0-1)."),
                    ["left"] = Prop("number", "Left inset (0-1).")
                }
            },
            ["fadeInFrames"] = Prop("integer", "Fade-in length in frames (>= 0; 0 clears). Clamped to available clip/transition room."),
            ["fadeOutFrames"] = Prop("integer", "Fade-out length in frames (>= 0; 0 clears). Clamped to available clip/transition room."),
            ["fadeInCurve"] = Prop("string", "Fade-in curve.", new[] { "linear", "smooth", "hold" }),
            ["fadeOutCurve"] = Prop("string", "Fade-out curve.", new[] { "linear", "smooth", "hold" }),
            ["enabled"] = Prop("boolean", "Enable or disable the clip (false skips its picture and audio without deleting it or changing opacity/volume)."),
            ["blendMode"] = Prop("string", "Blend mode.", new[] { "normal", "multiply", "screen", "overlay", "darken", "lighten", "colorDodge", "colorBurn", "hardLight", "softLight", "difference", "exclusion", "hue", "saturation", "color", "luminosity" })
        }, new[] { "clipIds" }));
        // All three fields are required. domains items draw on six named attribute groups, and an
        // empty domains array still passes, because no minItems is set.
        Register("copy_clip_attributes", "Copies selected attribute domains (color, effects, transform, crop, fades, audio) from one source clip onto one or more target clips atomically in one undoable action. Deep-clones all mutable state and refuses locked target tracks.", ObjectSchema(new JsonObject {
            ["fromClipId"] = Prop("string", "Source clip ID to copy attributes from."),
            ["toClipIds"] = new JsonObject {
                ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" },
                ["description"] = "Target clip IDs to apply copied attributes onto."
            },
            ["domains"] = new JsonObject {
                ["type"] = "array",
                ["description"] = "Attribute domains to copy.",
                ["items"] = Prop("string", "Attribute domain.", new[] { "color", "effects", "transform", "crop", "fades", "audio" })
            }
        }, new[] { "fromClipId", "toClipIds", "domains" }));
        // Rows are arrays whose items may be numbers or strings through anyOf, so a trailing
        // interpolation word fits in the same array. position rows give the top-left corner. For
        // example, a box 0.5 wide centred at centerX 0.5 in set_clip_properties has its left edge
        // at x = 0.5 - 0.25 = 0.25 here, as in [0, 0.25, 0.25, "linear"].
        Register("set_keyframes", "Set animated keyframes on one property of one clip, replacing that property's whole track. Frames are clip-relative (0 = the clip's first frame), so keyframes move with the clip. Each row is [frame, ...values, interpolation?]; interpolation, toward the next keyframe, is linear, hold or smooth (default smooth). A row with too few values is skipped; a later row for the same frame wins. Rows by property: volume [frame, dB], a gain multiplying the static volume (0 = unchanged); opacity [frame, 0-1], replacing the static opacity; rotation [frame, degrees clockwise]; position [frame, x, y], the TOP-LEFT corner of the clip box in 0-1 canvas units (set_clip_properties' transform is center-based); scale [frame, width, height], the box size as 0-1 canvas fractions, not a multiplier; crop [frame, top, right, bottom, left], edge insets as 0-1 fractions of the source. Active position, scale and rotation keyframes override the static transform.", ObjectSchema(new JsonObject {
            ["clipId"] = Prop("string", "Clip ID."),
            ["property"] = Prop("string", "Property.", new[] { "volume", "opacity", "rotation", "position", "scale", "crop" }),
            ["keyframes"] = new JsonObject { ["type"] = "array", ["description"] = "Rows of [frame, ...values, interpolation?] in the property's shape above. An empty array clears the track.", ["items"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["anyOf"] = new JsonArray { new JsonObject { ["type"] = "number" }, new JsonObject { ["type"] = "string" } } } } }
        }, new[] { "clipId", "property", "keyframes" }));
        // layout and slots are required, and each slot requires only its slot name. The media for
        // a slot can be a mediaRef or clipIds. anchor gives coarse framing, while anchorX and
        // anchorY are free numbers with no range set here.
        Register("apply_layout", "Arrange multiple clips into a common multi-video layout (split screen, picture-in-picture, grid).", ObjectSchema(new JsonObject {
            ["layout"] = Prop("string", "Layout.", new[] { "full", "side_by_side", "top_bottom", "pip_bottom_right", "pip_bottom_left", "pip_top_right", "pip_top_left", "grid_2x2", "main_sidebar", "three_up" }),
            ["slots"] = new JsonObject {
                ["type"] = "array", ["items"] = new JsonObject {
                    ["type"] = "object",
                    ["properties"] = new JsonObject {
                        ["slot"] = Prop("string", "Slot name."), ["mediaRef"] = Prop("string", "Asset ID."),
                        ["clipIds"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
                        ["anchor"] = Prop("string", "Coarse anchor.", new[] { "center", "top", "bottom", "left", "right", "top_left", "top_right", "bottom_left", "bottom_right" }),
                        ["anchorX"] = Prop("number", "Fine horizontal framing."), ["anchorY"] = Prop("number", "Fine vertical framing.")
                    },
                    ["required"] = Arr("slot")
                }
            },
            ["startFrame"] = Prop("integer", "Start frame."), ["endFrame"] = Prop("integer", "End frame."), ["fit"] = Prop("string", "Fit mode.", new[] { "fill", "fit" })
        }, new[] { "layout", "slots" }));
        // targetAspect is a plain number, so a portrait 9:16 target is passed as 9/16 = 0.5625 and
        // not as the string form used by aspectRatio fields elsewhere.
        Register("suggest_crop", "Auto-reframe one clip for a different aspect ratio.", ObjectSchema(new JsonObject {
            ["clipId"] = Prop("string", "Clip ID."), ["targetAspect"] = Prop("number", "Target aspect ratio."), ["apply"] = Prop("boolean", "Apply automatically.")
        }, new[] { "clipId" }));
        // Only referenceClipId is required, so the targets may come from targetClipId, from
        // targetClipIds or from both. minConfidence and searchWindowSeconds have no ranges set in
        // the schema.
        Register("sync_clips", "Align one or more clips to a reference clip by shifting targets on the timeline.", ObjectSchema(new JsonObject {
            ["referenceClipId"] = Prop("string", "Reference clip ID."), ["targetClipId"] = Prop("string", "Single clip to align."),
            ["targetClipIds"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
            ["mode"] = Prop("string", "Sync mode.", new[] { "auto", "audio", "timecode" }), ["searchWindowSeconds"] = Prop("number", "Search window size."),
            ["minConfidence"] = Prop("number", "Minimum confidence.")
        }, new[] { "referenceClipId" }));
        // create and ungroup are separate nested objects, and neither is required at the top, so
        // the schema accepts both or neither. Inside create, each member needs mediaRef and kind,
        // while ungroup requires groupId.
        Register("manage_multicam", "Create or ungroup a multicam group. create syncs session media into stamped timeline clips; ungroup strips multicam stamps.", ObjectSchema(new JsonObject {
            ["create"] = new JsonObject {
                ["type"] = "object",
                ["properties"] = new JsonObject {
                    ["name"] = Prop("string", "Group display name."),
                    ["master"] = Prop("string", "Master mediaRef (default first camera)."),
                    ["startFrame"] = Prop("integer", "Timeline start for placement."),
                    ["searchWindowSeconds"] = Prop("number", "Audio sync window."),
                    ["members"] = new JsonObject {
                        ["type"] = "array", ["items"] = new JsonObject {
                            ["type"] = "object",
                            ["properties"] = new JsonObject {
                                ["mediaRef"] = Prop("string", "Asset ID."),
                                ["kind"] = Prop("string", "Member kind.", new[] { "angle", "mic", "both" }),
                                ["angleLabel"] = Prop("string", "Label for change_cam."),
                                ["offsetSeconds"] = Prop("number", "Pinned sync offset.")
                            },
                            ["required"] = Arr("mediaRef", "kind")
                        }
                    }
                }
            },
            ["ungroup"] = new JsonObject {
                ["type"] = "object",
                ["properties"] = new JsonObject { ["groupId"] = Prop("string", "Multicam group id.") },
                ["required"] = Arr("groupId")
            }
        }));
        // Each entry needs only range, an integer array with no length bounds set. An entry uses
        // angle for a full-frame switch, or layout with angles. The layout list leaves out
        // apply_layout's "full", because a full-frame switch is given through angle instead.
        Register("change_cam", "Switch a multicam group's camera angle over timeline frame ranges. Full-frame: {range, angle}. Multi-angle layout: {range, layout, angles} places primary in the main slot and extras as overlays (side_by_side, pip_*, grid_2x2, …).", ObjectSchema(new JsonObject {
            ["groupId"] = Prop("string", "Multicam group id."),
            ["clipId"] = Prop("string", "Any clip in the group (alternative to groupId)."),
            ["entries"] = new JsonObject {
                ["type"] = "array", ["items"] = new JsonObject {
                    ["type"] = "object",
                    ["properties"] = new JsonObject {
                        ["range"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "integer" } },
                        ["angle"] = Prop("string", "angleLabel for full-frame switch (from get_multicam)."),
                        ["layout"] = Prop("string", "Multi-angle layout (not full). angleLabels fill slots in order.", new[] { "side_by_side", "top_bottom", "pip_bottom_right", "pip_bottom_left", "pip_top_right", "pip_top_left", "grid_2x2", "main_sidebar", "three_up" }),
                        ["angles"] = new JsonObject {
                            ["type"] = "array",
                            ["items"] = Prop("string", "angleLabel in slot order; first is program/main."),
                            ["description"] = "Required with layout. Fewer than slots leaves cells empty."
                        }
                    },
                    ["required"] = Arr("range")
                }
            }
        }, new[] { "entries" }));
        // Nothing is required. The group is named by groupId or by any clipId in it, and
        // startFrame and endFrame optionally narrow the rows of the program cut.
        Register("get_multicam", "Read a multicam group: members, program cut rows, and track indexes.", ObjectSchema(new JsonObject {
            ["groupId"] = Prop("string", "Multicam group id."),
            ["clipId"] = Prop("string", "Any clip in the group."),
            ["startFrame"] = Prop("integer", "Optional program window start."),
            ["endFrame"] = Prop("integer", "Optional program window end.")
        }));
        // Takes no arguments, since it always acts on the most recent assistant edit. Its answer
        // names the reverted tool through undoneAction.
        Register("undo", "Undoes only edits the assistant made, most recent first: one call reverts everything the latest tool call changed. It never touches the user's own edits in the editor, and refuses if the latest change wasn't the assistant's. Answers undoneAction, the tool whose edit was reverted; re-read with get_timeline before editing again.", ObjectSchema());
        // Also takes no arguments. It pairs with undo and acts on the most recently undone
        // assistant tool call.
        Register("redo", "Re-applies the assistant's most recently undone tool call. Refuses if the most recently undone change was the user's.", ObjectSchema());
        // No field is required. With granularity "words" the returned word indices are the ones
        // that remove_words accepts in its words array.
        Register("get_transcript", "Returns the spoken transcript of the CURRENT timeline in project frames (on-device Whisper; cached).", ObjectSchema(new JsonObject {
            ["startFrame"] = Prop("integer", "Start frame."), ["endFrame"] = Prop("integer", "End frame."),
            ["clipId"] = Prop("string", "Clip ID."), ["trackIndex"] = Prop("integer", "Transcribe only this track index."),
            ["granularity"] = Prop("string", "Words or segments.", new[] { "words", "segments" }), ["language"] = Prop("string", "Language tag.")
        }));
        // words items are either one integer or, through anyOf with minItems and maxItems 2, an
        // inclusive pair. So [42, [12, 18]] names word 42 and the seven words 12 through 18.
        // matches is a separate list of strings that the words description says not to combine
        // with words.
        Register("remove_words", "Cut speech by the word, Descript-style.", ObjectSchema(new JsonObject {
            ["words"] = new JsonObject {
                ["type"] = "array",
                ["description"] = "Words to remove by get_transcript index: a single index (42) or an inclusive [start, end] span ([12, 18]). Use words or matches, not both.",
                ["items"] = new JsonObject {
                    ["anyOf"] = new JsonArray {
                        new JsonObject { ["type"] = "integer" },
                        new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "integer" }, ["minItems"] = 2, ["maxItems"] = 2 }
                    }
                }
            },
            ["matches"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
            ["cutAggressiveness"] = Prop("string", "Cut aggressiveness.", new[] { "tight", "balanced", "loose" }), ["language"] = Prop("string", "Language tag.")
        }));
        // All five arguments are optional, with defaults stated in their text. Going by those
        // texts, a 1000 ms pause with 150 ms padding kept on each side leaves a 700 ms cut, which
        // is 21 frames at 30 fps. A 400 ms pause stays, because it is shorter than minPauseMs 500.
        Register("remove_silence", "Remove dead air - quiet, speech-free sections - from the timeline's audio. All arguments are optional; pass dryRun: true to preview detected silence ranges and totalRemovedFrames without cutting.", ObjectSchema(new JsonObject {
            ["minPauseMs"] = Prop("number", "Minimum quiet pause length in milliseconds (default 500, >= 0). Shorter pauses are preserved."),
            ["paddingMs"] = Prop("number", "Speech-side padding kept on each side of a cut in milliseconds (default 150, >= 0)."),
            ["thresholdDb"] = Prop("number", "Silence threshold in dBFS (default -28)."),
            ["trackIndex"] = Prop("integer", "Optional track index to cut (plus its linked partners). Omit to auto-select the track with the most silence."),
            ["dryRun"] = Prop("boolean", "When true, returns {ranges, totalRemovedFrames, sectionsFound, trackIndex} without modifying the timeline or undo stack.")
        }));
        // mediaRef is required. startSeconds and endSeconds limit the analysis to a window of
        // source time.
        Register("detect_beats", "Detect musical beats and downbeats in a media asset's audio, on-device.", ObjectSchema(new JsonObject {
            ["mediaRef"] = Prop("string", "Audio or video asset ID."),
            ["startSeconds"] = Prop("number", "Start time."), ["endSeconds"] = Prop("number", "End time.")
        }, new[] { "mediaRef" }));
        // Each entry's properties come from Merge over three property objects: placement and
        // content, TextStyleProperties(), and the animation fields. The merged object is then
        // wrapped by ObjectSchema, which requires startFrame, endFrame and content. trackIndex is
        // optional. The eleven animation names repeat literally in update_text and add_captions.
        Register("add_texts", "Adds text clips as timeline layers.", ObjectSchema(new JsonObject {
            ["entries"] = new JsonObject {
                ["type"] = "array", ["items"] = ObjectSchema(Merge(new JsonObject {
                    ["trackIndex"] = Prop("integer", "Track index."), ["startFrame"] = Prop("integer", "Start frame."), ["endFrame"] = Prop("integer", "End frame."), ["content"] = Prop("string", "Text content."),
                    ["transform"] = new JsonObject { ["type"] = "object", ["properties"] = TextBoxTransformProperties() }
                }, TextStyleProperties(), new JsonObject {
                    ["animation"] = Prop("string", "Animation preset; off clears.", new[] { "off", "fadeIn", "popIn", "slideUp", "typewriter", "wordReveal", "wordSlide", "wordPop", "wordCycle", "highlightPop", "highlightBlock" }),
                    ["highlightColor"] = Prop("string", "Highlight color hex.")
                }), new[] { "startFrame", "endFrame", "content" })
            }
        }, new[] { "entries" }));
        // The whole top-level schema is one Merge, with no required list. Batch entries, which
        // each require clipId, and the top-level patch fields such as clipIds, captionGroupId and
        // content therefore sit side by side. Their exclusion is stated only in text. Entries
        // build TextStyleProperties() and TextBoxTransformProperties() again instead of sharing
        // the top-level ones.
        Register("update_text", "Updates text clips or a captionGroupId in one undoable action. BATCH MODE (use this whenever translating, rewriting, fixing spelling, or restyling multiple caption/text clips): call get_timeline with captionDetail:true, then pass entries: [{clipId, content?, transform?, ...style, animation?, highlightColor?}] in ONE update_text call so 60-200+ caption clips update atomically in a single undo step instead of calling update_text per clip. Use either entries OR (clipIds / captionGroupId with top-level patch fields), not both.", ObjectSchema(Merge(new JsonObject {
            ["entries"] = new JsonObject { ["type"] = "array", ["description"] = "Batch per-clip updates applied atomically in one undo step (handles 200+ caption clips in a single call). Cannot be combined with clipIds, captionGroupId, or top-level text fields.", ["items"] = ObjectSchema(Merge(new JsonObject {
                ["clipId"] = Prop("string", "Text clip ID to update."), ["content"] = Prop("string", "Replacement text."),
                ["transform"] = new JsonObject { ["type"] = "object", ["properties"] = TextBoxTransformProperties() }
            }, TextStyleProperties(), new JsonObject {
                ["animation"] = Prop("string", "Animation preset; off clears.", new[] { "off", "fadeIn", "popIn", "slideUp", "typewriter", "wordReveal", "wordSlide", "wordPop", "wordCycle", "highlightPop", "highlightBlock" }),
                ["highlightColor"] = Prop("string", "Highlight color hex.")
            }), new[] { "clipId" }) },
            ["clipIds"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } }, ["captionGroupId"] = Prop("string", "Caption group ID."),
            ["content"] = Prop("string", "Replacement text."),
            ["transform"] = new JsonObject { ["type"] = "object", ["properties"] = TextBoxTransformProperties() }
        }, TextStyleProperties(), new JsonObject {
            ["animation"] = Prop("string", "Animation preset; off clears.", new[] { "off", "fadeIn", "popIn", "slideUp", "typewriter", "wordReveal", "wordSlide", "wordPop", "wordCycle", "highlightPop", "highlightBlock" }),
            ["highlightColor"] = Prop("string", "Highlight color hex.")
        })));
        // The caption transform is written inline with only centerX, centerY and rotation, unlike
        // the TextBoxTransformProperties() used by add_texts and update_text. subtitleMediaRef
        // places an existing SRT or VTT asset, and its text says it cannot be combined with any
        // other argument.
        Register("add_captions", "Transcribes spoken audio with on-device Whisper and creates styled caption text clips.", ObjectSchema(Merge(new JsonObject {
            ["language"] = Prop("string", "Language tag."), ["transform"] = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject { ["centerX"] = Prop("number", "centerX"), ["centerY"] = Prop("number", "centerY"), ["rotation"] = Prop("number", "Rotation in degrees, clockwise.") } },
            ["textCase"] = Prop("string", "Text case.", new[] { "auto", "upper", "lower" }), ["censorProfanity"] = Prop("boolean", "Rejected on Windows Whisper (Apple Speech only)."), ["maxWords"] = Prop("integer", "Max words per caption."), ["maxCharacters"] = Prop("integer", "Max characters per caption."),
            ["maximumGapSeconds"] = Prop("number", "Close gaps up to this many seconds (0-2, default 0.5)."), ["trackIndex"] = Prop("integer", "Caption only this track index instead of auto-detecting."), ["subtitleMediaRef"] = Prop("string", "SRT/VTT library asset to place as captions. Cannot be combined with any other argument.")
        }, TextStyleProperties(), new JsonObject {
            ["animation"] = Prop("string", "Animation preset; off clears.", new[] { "off", "fadeIn", "popIn", "slideUp", "typewriter", "wordReveal", "wordSlide", "wordPop", "wordCycle", "highlightPop", "highlightBlock" }),
            ["highlightColor"] = Prop("string", "Highlight color hex.")
        })));
        // Takes no arguments. The family names it lists are the values for the fontName style
        // field that text clips and captions take.
        Register("list_fonts", "Lists installed DirectWrite system font family names available for text clips and captions (fontName). Read-only.", ObjectSchema());
        // Parameter ranges in the descriptions come from EffectRange calls made when
        // InitializeTools runs, so the text follows the effect data at that time. temperature and
        // tint read two params of the same color.temperature effect. Each wheel pairs a 0-360 hue
        // with a 0-1 amount, so shadowsHue 240 with shadowsAmount 0.3 pushes shadows toward blue.
        // Curves are CurvePoints() merged with a per-channel description.
        Register("apply_color", "Author/refine a color grade on video/image clips with named controls.", ObjectSchema(new JsonObject {
            ["clipIds"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
            ["reset"] = Prop("boolean", "Reset."),
            ["color"] = new JsonObject { ["type"] = "object" },
            ["exposure"] = Prop("number", "EV, " + EffectRange("color.exposure", "ev") + " (0 = neutral)."),
            ["contrast"] = Prop("number", EffectRange("color.contrast", "amount") + " (1 = neutral)."),
            ["saturation"] = Prop("number", EffectRange("color.saturation", "amount") + " (1 = neutral, 0 = grey)."),
            ["vibrance"] = Prop("number", EffectRange("color.vibrance", "amount") + " (0 = neutral)."),
            ["temperature"] = Prop("number", "Kelvin, " + EffectRange("color.temperature", "temperature") + "; higher is warmer, 6500 (D65) is no shift."),
            ["tint"] = Prop("number", EffectRange("color.temperature", "tint") + "; positive is greener, negative more magenta."),
            ["highlights"] = Prop("number", EffectRange("color.highlightsShadows", "highlights") + " (0 = neutral)."),
            ["shadows"] = Prop("number", EffectRange("color.highlightsShadows", "shadows") + " (0 = neutral)."),
            ["blacks"] = Prop("number", "Black point, " + EffectRange("color.blacksWhites", "blacks") + " (0 = neutral)."),
            ["whites"] = Prop("number", "White point, " + EffectRange("color.blacksWhites", "whites") + " (0 = neutral)."),
            ["shadowsHue"] = Prop("number", "Shadow color push hue, degrees 0-360 (0 red, 120 green, 240 blue). Use with shadowsAmount."),
            ["shadowsAmount"] = Prop("number", "Shadow color push strength, 0-1 (0 = none)."),
            ["shadowsLum"] = Prop("number", "Shadow lift, " + EffectRange("color.wheels", "lift_m") + " (0 = neutral)."),
            ["midsHue"] = Prop("number", "Midtone color push hue, degrees 0-360. Use with midsAmount."),
            ["midsAmount"] = Prop("number", "Midtone color push strength, 0-1 (0 = none)."),
            ["midsGamma"] = Prop("number", "Midtone gamma, " + EffectRange("color.wheels", "gamma_m") + " (1 = neutral)."),
            ["highsHue"] = Prop("number", "Highlight color push hue, degrees 0-360. Use with highsAmount."),
            ["highsAmount"] = Prop("number", "Highlight color push strength, 0-1 (0 = none)."),
            ["highsGain"] = Prop("number", "Highlight gain, " + EffectRange("color.wheels", "gain_m") + " (1 = neutral)."),
            ["masterCurve"] = Merge(CurvePoints(), new JsonObject {
                ["description"] = "Luma tone curve: [x, y] points, input to output, 0-1."
            }),
            ["redCurve"] = Merge(CurvePoints(), new JsonObject {
                ["description"] = "Red channel curve: [x, y] points 0-1."
            }),
            ["greenCurve"] = Merge(CurvePoints(), new JsonObject {
                ["description"] = "Green channel curve: [x, y] points 0-1."
            }),
            ["blueCurve"] = Merge(CurvePoints(), new JsonObject {
                ["description"] = "Blue channel curve: [x, y] points 0-1."
            }),
            ["hueCurves"] = new JsonObject { ["type"] = "object", ["description"] = "Secondary correction by source hue; replaces any existing hue curves.", ["properties"] = new JsonObject { ["targets"] = new JsonObject { ["type"] = "array", ["items"] = ObjectSchema(new JsonObject { ["targetHue"] = Prop("number", "Source hue to act on, degrees 0-360."), ["hueShift"] = Prop("number", "Hue rotation, -30..30 degrees."), ["satScale"] = Prop("number", "Saturation multiplier, 0..2 (1 = neutral)."), ["lumShift"] = Prop("number", "Lightness shift, -0.5..0.5.") }, new[] { "targetHue" }) } } },
            ["lut"] = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject { ["path"] = Prop("string", "Path to a .cube LUT file."), ["strength"] = Prop("number", "Mix, " + EffectRange("color.lut", "intensity") + " (default 1).") } }
        }, new[] { "clipIds" }));
        // The whole effect catalogue is appended to the description through EffectCatalog() at
        // registration, so the text clients read includes every type with its param range and
        // default. Each effect item requires type, while params is a free-form object whose keys
        // are checked by the tool and not by the schema.
        Register("apply_effect", "Apply non-color effects to video/image clips. Optional effect position sets the final stack index; omitting it does not reorder an effect already on the clip. Merges by type: each effect you pass is added or updated, others stay. Params are clamped to their range; omitted ones keep their current value, or the default on a new effect. An unknown param, or a color.* type (use apply_color), is refused. Effects, type (name): param min..max (default): " + EffectCatalog() + ".", ObjectSchema(new JsonObject {
            ["clipIds"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
            ["effects"] = new JsonObject { ["type"] = "array", ["items"] = ObjectSchema(new JsonObject {
                ["type"] = Prop("string", "Effect type ID from the list above."),
                ["params"] = new JsonObject { ["type"] = "object", ["description"] = "Param values keyed by name." },
                ["enabled"] = Prop("boolean", "Default true; false bypasses the effect without removing it."),
                ["position"] = Prop("integer", "Optional zero-based final index. Omit to keep an existing effect where it is, or to insert a new effect at its catalog position.")
            }, new[] { "type" }) },
            ["remove"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Effect type IDs to delete from the clips." }
        }, new[] { "clipIds" }));
        // Takes no arguments. It reports, per effect, whether apply_effect or apply_color targets
        // it; that split is why apply_effect refuses color.* types.
        Register("list_effects", "Lists every built-in effect with its ID, display name, category, target tool (apply_effect or apply_color), and parameter schemas (key, min, max, default) from EffectRegistry. Read-only.", ObjectSchema());
        // Nothing is required. A clip can be named by clipId or a source by mediaRef, and
        // reference names a second asset to compare against.
        Register("inspect_color", "Measure color scopes of a timeline clip's current graded look.", ObjectSchema(new JsonObject {
            ["clipId"] = Prop("string", "Clip ID."), ["mediaRef"] = Prop("string", "Media reference ID."),
            ["atFrame"] = Prop("integer", "Frame index."), ["reference"] = Prop("string", "Reference asset ID.")
        }));
        // The frame range is half-open: startFrame 0 with endFrame 300 measures frames 0 through
        // 299, which is 10 seconds at 30 fps. compareTrackIndex needs its own distinct trackIndex,
        // a pairing the schema cannot check.
        Register("inspect_audio", "Measures the audible timeline mix before master limiting, or one clip, audio track or source asset. Returns LUFS, loudness range, RMS, true peak, clipping and silence spans over a half-open frame range.", ObjectSchema(new JsonObject {
            ["clipId"] = Prop("string", "Measure this placed clip using its mix settings. A video clip selects its linked audio."),
            ["mediaRef"] = Prop("string", "Measure the unedited source using the project frame rate and source-relative frames."),
            ["trackIndex"] = Prop("integer", "Measure this audio lane alone. Omit all selectors for the full timeline."),
            ["compareTrackIndex"] = Prop("integer", "Concurrent music bed lane. Requires a distinct dialogue trackIndex. Reports the median active-window RMS difference in dB."),
            ["startFrame"] = Prop("integer", "First frame to measure (inclusive). Defaults to the start of the selected subject."),
            ["endFrame"] = Prop("integer", "First frame after the range. Defaults to the end of the selected subject.")
        }));
        // Only clipIds is required. strength is described as 0-1 but has no bounds in the schema,
        // and enabled lets a clip keep its setting while turning it off.
        Register("denoise_audio", "Apply deterministic Windows denoise to audio clips during shared preview/export decoding.", ObjectSchema(new JsonObject {
            ["clipIds"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } } ,
            ["strength"] = Prop("number", "Strength (0-1)."),
            ["enabled"] = Prop("boolean", "Enabled.")
        }, new[] { "clipIds" }));
        // voiceTrack, bgTrack and reductionDb are required. source lists a single allowed value,
        // "auto", so any other value falls outside the list. attack and release fall back to the
        // 0.12 and 0.30 seconds stated in their text.
        Register("duck_audio", "Writes attack/release volume envelopes on a background audio track under voice-clip coverage.", ObjectSchema(new JsonObject {
            ["voiceTrack"] = Prop("integer", "Voice track index."),
            ["bgTrack"] = Prop("integer", "Background track index."),
            ["reductionDb"] = Prop("number", "Reduction in dB."),
            ["attack"] = Prop("number", "Attack time in seconds (default 0.12)."),
            ["release"] = Prop("number", "Release time in seconds (default 0.30)."),
            ["source"] = Prop("string", "What counts as voice: auto, the audible voice-clip coverage (the only source on Windows).", new[] { "auto" })
        }, new[] { "voiceTrack", "bgTrack", "reductionDb" }));
        // The optional type filter takes one of the four model kinds. The returned model ids feed
        // the model fields of the generate, quote and upscale tools.
        Register("list_models", "Lists AI models with their capabilities.", ObjectSchema(new JsonObject {
            ["type"] = Prop("string", "Model type.", new[] { "video", "image", "audio", "upscale" })
        }));
        // Takes no arguments. It reports sign-in state and hosted credits, the credits that
        // quote_media and quote_image prices are drawn against.
        Register("get_credit_balance", "Returns whether the user is signed in to a Dalrenor hosted account and their available hosted credits (read-only; spends nothing).", ObjectSchema());
        // No field is required, because hosted calls carry a quoteId while BYOK and demo calls
        // carry the direct arguments. settings and inputs have to match what the quote bound.
        // Three separate arrays hold image, video and audio references, and MediaInputs builds the
        // inputs schema with only its description text differing between tools.
        Register("generate_video", "Starts an async AI video generation. It costs the user real money with a real provider (Dalrenor credits when hosted, their own provider's bill on their key), so call it only after the user says yes to your proposal. Hosted generation is quote-only: call quote_media first, show its credits in the proposal, and pass its quoteId; the quote binds prompt, settings and inputs. BYOK and demo take the direct arguments.", ObjectSchema(new JsonObject {
            ["prompt"] = Prop("string", "Text description. Required for BYOK and demo; with a quoteId it may be omitted, or must match the quote."),
            ["name"] = Prop("string", "Display name."),
            ["model"] = Prop("string", "Model ID."),
            ["duration"] = Prop("integer", "Duration in seconds (BYOK and demo; hosted durations are quote_media settings)."),
            ["operation"] = Prop("string", "Must match the quoted operation when given."),
            ["aspectRatio"] = Prop("string", "Aspect ratio."),
            ["resolution"] = Prop("string", "Resolution."),
            ["startFrameMediaRef"] = Prop("string", "Start frame mediaRef."),
            ["endFrameMediaRef"] = Prop("string", "End frame mediaRef."),
            ["sourceVideoMediaRef"] = Prop("string", "Source video mediaRef."),
            ["referenceImageMediaRefs"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
            ["referenceVideoMediaRefs"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
            ["referenceAudioMediaRefs"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
            ["quoteId"] = Prop("string", "Accepted quote_media id. Required for hosted generation."),
            ["maxCredits"] = Prop("integer", "Optional accepted spend cap; the submit fails when the quote exceeds it."),
            ["settings"] = new JsonObject { ["type"] = "object", ["description"] = "Must match the quoted settings when given." },
            ["inputs"] = MediaInputs("Must match the quoted inputs when given."),
            ["folder"] = Prop("string", "Folder path.")
        }));
        // model and operation are required, while prompt is not, because the prompt may be empty
        // for input-only operations. The operation list spans video, music, sound effects, speech
        // and upscale, so this one quote tool serves generate_video, generate_audio and
        // upscale_media.
        Register("quote_media", "Quotes a hosted video, audio, or upscale generation without spending. Pass the returned quoteId to generate_video, generate_audio, or upscale_media; any model, operation, prompt, settings, or input change needs a fresh quote. Free to cancel until rendering starts.", ObjectSchema(new JsonObject {
            ["model"] = Prop("string", "Hosted media model ID from list_models."),
            ["operation"] = Prop("string", "Media operation.", new[] { "text_to_video", "image_to_video", "reference_to_video", "video_edit", "motion_control", "lip_sync", "text_to_music", "video_to_music", "text_to_sfx", "video_to_sfx", "text_to_speech", "dubbing", "audio_isolation", "text_to_audio", "upscale_video", "upscale_image" }),
            ["prompt"] = Prop("string", "Text description. May be empty only for input-only operations."),
            ["settings"] = new JsonObject { ["type"] = "object", ["description"] = "Dalrenor option names to values; unknown names are rejected." },
            ["inputs"] = MediaInputs("Ordered {role, mediaRef} inputs. Roles: first_frame, last_frame, reference_image, source_video, source_audio.")
        }, new[] { "model", "operation" }));
        // Mirrors generate_video's quote-or-direct split with nothing required. maskMediaRef and
        // referenceMediaRefs carry the image sources instead of MediaInputs.
        Register("generate_image", "Starts an async AI image generation. It costs the user real money with a real provider (Dalrenor credits when hosted, their own provider's bill on their key), so call it only after the user says yes to your proposal. Hosted generation is quote-only: call quote_image first, show its credits in the proposal, and pass its quoteId. BYOK and demo take the direct arguments.", ObjectSchema(new JsonObject {
            ["prompt"] = Prop("string", "Text description. Required for BYOK and demo; with a quoteId it may be omitted, or must match the quote."),
            ["name"] = Prop("string", "Display name."),
            ["model"] = Prop("string", "Model ID."),
            ["aspectRatio"] = Prop("string", "Aspect ratio."),
            ["resolution"] = Prop("string", "Resolution."),
            ["quality"] = Prop("string", "Quality."),
            ["settings"] = new JsonObject { ["type"] = "object", ["description"] = "Hosted Dalrenor option names to values; unknown names are rejected." },
            ["referenceMediaRefs"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
            ["maskMediaRef"] = Prop("string", "Mask asset ID (hosted mask-capable operations)."),
            ["quoteId"] = Prop("string", "Accepted quote_image id. Required for hosted generation."),
            ["maxCredits"] = Prop("integer", "Optional accepted spend cap; the submit fails when the quote exceeds it."),
            ["folder"] = Prop("string", "Folder path.")
        }));
        // Unlike quote_media, both prompt and model are required here. aspectRatio, resolution and
        // quality stay as legacy top-level aliases of the same-named settings.
        Register("quote_image", "Quotes a hosted image generation or edit without spending. Pass the returned quoteId to generate_image or edit_image; any prompt, model, operation, settings, or source change needs a fresh quote. Free to cancel until rendering starts.", ObjectSchema(new JsonObject {
            ["prompt"] = Prop("string", "Text description."),
            ["model"] = Prop("string", "Hosted image model ID from list_models."),
            ["operation"] = Prop("string", "Image operation.", new[] { "generate_image", "edit_image" }),
            ["settings"] = new JsonObject { ["type"] = "object", ["description"] = "Dalrenor option names to values; unknown names are rejected." },
            ["aspectRatio"] = Prop("string", "Legacy alias for the aspect_ratio setting."),
            ["resolution"] = Prop("string", "Legacy alias for the resolution setting."),
            ["quality"] = Prop("string", "Legacy alias for the quality setting."),
            ["referenceMediaRefs"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
            ["maskMediaRef"] = Prop("string", "Mask asset ID (mask-capable operations).")
        }, new[] { "prompt", "model" }));
        // Only quoteId is required. The other fields must echo the quote when given. The quote,
        // not this call, has to bind at least one source image.
        Register("edit_image", "Starts an async hosted AI image edit from a quote_image quote. It spends the user's Dalrenor credits, so call it only after the user says yes to a proposal that showed the quote's credits. Edit needs at least one source image bound in the quote.", ObjectSchema(new JsonObject {
            ["quoteId"] = Prop("string", "Accepted quote_image id."),
            ["maxCredits"] = Prop("integer", "Optional accepted spend cap; the submit fails when the quote exceeds it."),
            ["prompt"] = Prop("string", "Must match the quoted prompt when given."),
            ["model"] = Prop("string", "Must match the quoted model when given."),
            ["name"] = Prop("string", "Display name."),
            ["settings"] = new JsonObject { ["type"] = "object", ["description"] = "Must match the quoted settings when given." },
            ["referenceMediaRefs"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
            ["maskMediaRef"] = Prop("string", "Must match the quoted mask when given."),
            ["folder"] = Prop("string", "Folder path.")
        }, new[] { "quoteId" }));
        // Nothing is required. Leaving mediaRef out widens the call to every unfinished hosted
        // generation on the account, including those whose project is not open.
        Register("resume_generation", "Resumes a hosted generation that is still pending, rendering, or recovering. It does not start a new job or spend again. Pass mediaRef to resume one placeholder; omit it to resume every unfinished generation for this account, including ones whose project is not open.", ObjectSchema(new JsonObject {
            ["mediaRef"] = Prop("string", "Placeholder asset id. Omit to resume every unfinished hosted generation.")
        }));
        // mediaRef is required. It is the placeholder asset created when the generation started,
        // as returned by the generate, edit or upscale call.
        Register("cancel_generation", "Cancels an in-flight AI generation job by its placeholder mediaRef. Hosted jobs are free to cancel while pending; jobs that are already rendering, recovering, or landed are reported honestly without pretending cancellation was free.", ObjectSchema(new JsonObject {
            ["mediaRef"] = Prop("string", "Placeholder asset id of the generation job to cancel.")
        }, new[] { "mediaRef" }));
        // Same quote-or-direct split as generate_video, with nothing required. voice, lyrics,
        // styleInstructions and instrumental each apply to only some models or operations, and
        // their descriptions say which.
        Register("generate_audio", "Starts an async AI audio generation: text-to-speech, text-to-music, or video-to-music. It costs the user real money with a real provider (Dalrenor credits when hosted, their own provider's bill on their key), so call it only after the user says yes to your proposal. Hosted generation is quote-only: call quote_media first, show its credits in the proposal, and pass its quoteId; the quote binds prompt, settings and inputs. BYOK and demo take the direct arguments.", ObjectSchema(new JsonObject {
            ["prompt"] = Prop("string", "Required for TTS and text-to-music."),
            ["name"] = Prop("string", "Display name."),
            ["model"] = Prop("string", "Model ID."),
            ["voice"] = Prop("string", "TTS only voice name."),
            ["operation"] = Prop("string", "Must match the quoted operation when given."),
            ["lyrics"] = Prop("string", "MiniMax only lyrics."),
            ["styleInstructions"] = Prop("string", "Gemini TTS only delivery instructions."),
            ["instrumental"] = Prop("boolean", "Music models only."),
            ["duration"] = Prop("integer", "Length in seconds (BYOK and demo; hosted lengths are quote_media settings)."),
            ["videoSourceMediaRef"] = Prop("string", "Score this video asset."),
            ["quoteId"] = Prop("string", "Accepted quote_media id. Required for hosted generation."),
            ["maxCredits"] = Prop("integer", "Optional accepted spend cap; the submit fails when the quote exceeds it."),
            ["settings"] = new JsonObject { ["type"] = "object", ["description"] = "Must match the quoted settings when given." },
            ["inputs"] = MediaInputs("Must match the quoted inputs when given."),
            ["folder"] = Prop("string", "Folder path.")
        }));
        // Nothing is required. With a quoteId, mediaRef may be left out or must be the quoted
        // source; for BYOK and demo, mediaRef is the asset to upscale.
        Register("upscale_media", "Upscales an existing video or image asset. It costs the user real money with a real provider (Dalrenor credits when hosted, their own provider's bill on their key), so call it only after the user says yes to your proposal. Hosted generation is quote-only: call quote_media first, show its credits in the proposal, and pass its quoteId; mediaRef must then be the quoted source. BYOK and demo take the direct arguments.", ObjectSchema(new JsonObject {
            ["mediaRef"] = Prop("string", "Asset ID to upscale. Required for BYOK and demo; with a quoteId it may be omitted, or must be the quoted source."),
            ["model"] = Prop("string", "Upscaler model ID."),
            ["operation"] = Prop("string", "Must match the quoted operation when given."),
            ["quoteId"] = Prop("string", "Accepted quote_media id. Required for hosted generation."),
            ["maxCredits"] = Prop("integer", "Optional accepted spend cap; the submit fails when the quote exceeds it."),
            ["settings"] = new JsonObject { ["type"] = "object", ["description"] = "Must match the quoted settings when given." },
            ["inputs"] = MediaInputs("Must match the quoted inputs when given.")
        }));
        // type and prompt are required. Its resolution list spells "2k" and "4k" in lower case,
        // unlike the "2K" and "4K" in the other quality lists, so a value copied from
        // set_project_settings is not in this list.
        Register("generate_google", "Windows alias for generate_image or generate_video on BYOK (Convex/HTTP) or demo generation; hosted generation uses quote_image or quote_media instead. Not a Google cloud generation API. On BYOK it bills the user's own provider, so call it only after the user says yes to your proposal.", ObjectSchema(new JsonObject {
            ["type"] = Prop("string", "Media type.", new[] { "image", "video" }),
            ["prompt"] = Prop("string", "Prompt details."),
            ["model"] = Prop("string", "Model ID from list_models."),
            ["aspectRatio"] = Prop("string", "Aspect ratio."),
            ["resolution"] = Prop("string", "Resolution quality preset.", new[] { "720p", "1080p", "2k", "4k" }),
            ["name"] = Prop("string", "Display name."),
            ["folder"] = Prop("string", "Destination folder path.")
        }, new[] { "type", "prompt" }));
        // styleId is required. The target is either clipIds or a captionGroupId, and the schema
        // makes neither one required.
        Register("apply_style", "Applies a saved text style preset.", ObjectSchema(new JsonObject {
            ["styleId"] = Prop("string", "Preset name."),
            ["clipIds"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } }, ["captionGroupId"] = Prop("string", "Caption group ID.")
        }, new[] { "styleId" }));
        // The preset's style fields come from merging name, clipIds and captionGroupId with a
        // fresh TextStyleProperties() object. Only name is required, so the style can be read from
        // clips or given directly.
        Register("save_text_style", "Saves a named, reusable text style preset.", ObjectSchema(Merge(new JsonObject {
            ["name"] = Prop("string", "Preset name."),
            ["clipIds"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } }, ["captionGroupId"] = Prop("string", "Caption group ID.")
        }, TextStyleProperties()), new[] { "name" }));
        // Takes no arguments. The names and ids it returns are what apply_style and
        // remove_text_style accept.
        Register("list_text_styles", "Lists saved text style presets.", ObjectSchema());
        // styleId is required and takes a preset name or id.
        Register("remove_text_style", "Deletes a saved text style preset by ID or name.", ObjectSchema(new JsonObject {
            ["styleId"] = Prop("string", "Preset name or ID.")
        }, new[] { "styleId" }));
        // name is required. The codec, quality, proresProfile and resolution lists repeat
        // export_project's literals, and audio uses a fresh ExportAudioSchema() call. The range,
        // outputPath and other per-export fields are left out, so a preset holds encoding choices
        // only.
        Register("save_export_preset", "Saves a named, reusable export configuration.", ObjectSchema(new JsonObject {
            ["name"] = Prop("string", "Preset name."),
            ["audio"] = ExportAudioSchema(),
            ["codec"] = Prop("string", "Codec.", new[] { "H.264", "H.265", "ProRes", "HEVC 10-bit HDR" }),
            ["quality"] = Prop("string", "Target visual quality across all non-ProRes encoders (x264, x265, NVENC, AMF, QSV, OpenH264). Default 'standard'. Ignored when bitrateMbps is set; for ProRes use proresProfile.", new[] { "standard", "high", "maximum" }),
            ["proresProfile"] = Prop("string", "ProRes profile ('proxy', 'lt', '422', 'hq', '4444'). Default 'hq'. Used when codec is ProRes.", new[] { "proxy", "lt", "422", "hq", "4444" }),
            ["resolution"] = Prop("string", "Resolution.", new[] { "720p", "1080p", "2K", "4K", "Match Timeline" }),
            ["customWidth"] = Prop("integer", "Optional custom output width in pixels (even, 2-7680). Supply together with customHeight."),
            ["customHeight"] = Prop("integer", "Optional custom output height in pixels (even, 2-7680). Supply together with customWidth."),
            ["maxRenderQuality"] = Prop("boolean", "Deprecated alias for quality='maximum'; ignored when quality is specified. Prefer quality ('standard', 'high', 'maximum')."),
            ["maxBitDepth"] = Prop("boolean", "Deprecated compatibility flag; no longer switches the codec. Pass codec='HEVC 10-bit HDR' explicitly for 10-bit HLG output (converted from the 8-bit SDR render)."),
            ["bitrateMbps"] = Prop("number", "Optional target average video bitrate in Mbps (0.1-1000) for non-ProRes codecs. Overrides quality.")
        }, new[] { "name" }));
        // Takes no arguments. The ids and names it returns are what validate_timeline,
        // export_project and remove_export_preset accept.
        Register("list_export_presets", "Lists saved export presets.", ObjectSchema());
        // presetId is required and takes a preset name or id.
        Register("remove_export_preset", "Deletes a saved export preset by ID or name.", ObjectSchema(new JsonObject {
            ["presetId"] = Prop("string", "Preset name or ID.")
        }, new[] { "presetId" }));
        // name is required. The saved name is what new_project and manage_project accept as
        // template, and their texts say an unknown name fails without creating a project.
        Register("save_project_template", "Saves the current project as a named template.", ObjectSchema(new JsonObject {
            ["name"] = Prop("string", "Template name.")
        }, new[] { "name" }));
        // Takes no arguments. It lists the template names that save_project_template creates.
        Register("list_project_templates", "Lists saved project templates.", ObjectSchema());
        // Removal is by name only, unlike the text-style and export-preset removers, which also
        // accept an id.
        Register("remove_project_template", "Deletes a saved project template by name.", ObjectSchema(new JsonObject {
            ["name"] = Prop("string", "Template name.")
        }, new[] { "name" }));
        // category and summary are required. details is meant to be paraphrased, and severity is
        // optional from three levels.
        Register("send_feedback", "Report an agent limitation or bug to the Dalrenor team.", ObjectSchema(new JsonObject {
            ["category"] = Prop("string", "Category.", new[] { "missing_capability", "wrong_result", "confusing_ux", "failure", "suggestion" }),
            ["summary"] = Prop("string", "Summary line."), ["details"] = Prop("string", "Paraphrased details."),
            ["severity"] = Prop("string", "Severity.", new[] { "low", "medium", "high" })
        }, new[] { "category", "summary" }));
        // id is required. It names one of the skills listed under # Skills in the system prompt.
        Register("read_skill", "Load the full instructions for one of the skills listed under # Skills in your system prompt.", ObjectSchema(new JsonObject {
            ["id"] = Prop("string", "The skill id.")
        }, new[] { "id" }));
    }
}
