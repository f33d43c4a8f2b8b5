/*
 * Decides which editing tools an agent sees at each step when tools are split into topic groups,
 * builds the `load_tools` definition, and answers its calls. `LoaderFunction` turns the fixed
 * `Map` into the loader's catalogue and the enum of group names it accepts.
 * `HostedToolGroupSet.For` trims a deployment's groups to the tools actually offered. On every
 * step, `Attached` replays the chat history against that set to rebuild the attached tools, so
 * nothing is stored between steps. `RequestedGroups` parses the loader's arguments for both
 * `Attached` and `Answer`, so the two always read a call the same way.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalrenor.Core.Agent;

// The compile-time tool group layout and the loader tool (`load_tools`) that lets an agent attach
// a group for the rest of the chat. The groups a deployment actually exports come in a
// HostedToolGroupSet; this file holds the layout below and the pure decisions taken each step.
public static class HostedToolGroups
{
    // The loader's tool name.
    public const string Loader = "load_tools";

    /// <summary>
    /// `LoaderFunction` leaves this group out of the catalogue, since its tools are attached from
    /// the start.
    /// </summary>
    public const string CoreGroup = "core";
    public const string LoaderGroup = "loader";

    // The compile-time group layout. The loader tool describes these groups, limited to the tools
    // a deployment exports.
    public static readonly IReadOnlyList<(string Group, string Topic, string[] Tools)> Map =
    [
        (
            CoreGroup,
            "reading the project and basic clip edits",
            [
                // The reads an agent opens a chat with.
                "get_timeline", "get_media", "search_media", "inspect_timeline", "inspect_media", "validate_timeline",
                // Dropping library media onto the timeline.
                "add_clips",
                // Core clip editing.
                "insert_clips", "trim_clips", "split_clips", "move_clips", "remove_clips", "ripple_delete_ranges", "set_clip_properties",
                // Changes an agent may make and then take back.
                "undo", "redo",
                // Reference, not a project change.
                "read_skill", "get_credit_balance", "send_feedback",
            ]),
        (
            "text",
            "titles, captions, transcripts and text styles",
            [
                "add_texts", "update_text", "apply_style", "list_fonts", "list_text_styles", "save_text_style", "remove_text_style",
                "add_captions", "get_transcript", "remove_words",
            ]),
        (
            "audio",
            "audio analysis, cleanup, ducking, beats, sync and linked audio",
            [
                // Reading and changing the audio itself.
                "inspect_audio", "denoise_audio", "duck_audio", "detect_beats", "detect_audio_moments", "remove_silence",
                // Alignment between clips and tracks.
                "sync_clips", "split_av_trim",
                // Linking a video clip's picture to its audio.
                "restore_linked_audio", "link_clips", "unlink_clips",
            ]),
        (
            "look",
            "color, effects, keyframes and copying clip attributes",
            ["apply_color", "inspect_color", "apply_effect", "list_effects", "copy_clip_attributes", "set_keyframes"]),
        (
            "transitions",
            "transitions between clips",
            ["add_transition", "update_transition", "remove_transition", "list_transitions"]),
        (
            "framing",
            "multi-video layouts, reframing and multicam",
            ["apply_layout", "suggest_crop", "get_multicam", "manage_multicam", "change_cam"]),
        (
            "markers",
            "markers, moment detection and the timeline's In and Out marks",
            [
                "add_marker", "list_markers", "update_marker", "remove_marker", "set_timeline_marks",
                // Finding moments in source media.
                "detect_shot_cuts", "find_similar_frames",
            ]),
        (
            "timeline",
            "timelines, tracks, project settings and project templates",
            [
                "create_timeline", "set_active_timeline", "manage_tracks", "set_project_settings",
                // Saved track/marker layouts a new project can start from.
                "list_project_templates", "save_project_template", "remove_project_template",
            ]),
        (
            "media",
            "importing, organizing and relinking library media",
            ["import_media", "organize_media", "relink_media"]),
        (
            "generation",
            "AI image, video and audio generation, quotes and upscaling",
            [
                "list_models", "quote_image", "quote_media",
                "generate_image", "edit_image", "generate_video", "generate_audio", "generate_google", "upscale_media",
                // Managing generation jobs.
                "cancel_generation", "resume_generation",
            ]),
        (
            "export",
            "exports, export presets and export jobs",
            [
                "export_project", "export_frame", "list_export_presets", "save_export_preset", "remove_export_preset",
                // The project's export jobs: what is running, and cancel one.
                "manage_exports",
            ]),
        (
            "projects",
            "opening, creating and closing projects",
            ["get_projects", "open_project", "new_project", "close_project", "manage_project"]),
    ];

    /// <summary>
    /// `ToDictionary` throws on a duplicate key, so each tool name may appear in only one group of
    /// `Map`; a repeat makes the class fail to initialize.
    /// </summary>
    private static readonly Dictionary<string, string> ByTool = Map
        .SelectMany(g => g.Tools.Select(t => (Tool: t, Group: g.Group)))
        .ToDictionary(x => x.Tool, x => x.Group, StringComparer.Ordinal);

    // The group a tool belongs to in Map, or null.
    public static string GroupOf(string tool) => ByTool.GetValueOrDefault(tool);

    // The loader tool's definition, limited to the tools that are exported and are not project tools.
    // The core group is left out, and so is any group left with no tools.
    public static JsonObject LoaderFunction(IReadOnlyCollection<string> exported)
    {
        // Exported names found in `AgentToolGate.ProjectTools` are dropped here, so they reach
        // neither the catalogue nor the enum.
        var present = new HashSet<string>(
            exported.Where(t => !AgentToolGate.ProjectTools.Contains(t)), StringComparer.Ordinal);
        // Groups keep their `Map` order and tools keep their order within a group; a group loses
        // any tool that is not exported and is skipped once it has none.
        var groups = Map
            .Where(g => g.Group != CoreGroup)
            .Select(g => (g.Group, g.Topic, Tools: g.Tools.Where(present.Contains).ToArray()))
            .Where(g => g.Tools.Length != 0)
            .ToArray();
        // One line per group; for example, if only `add_texts` and `list_fonts` of the text group
        // are exported, its line is "- text (titles, captions, transcripts and text styles):
        // add_texts, list_fonts".
        var catalogue = string.Join("\n", groups.Select(g => $"- {g.Group} ({g.Topic}): {string.Join(", ", g.Tools)}"));
        // The enum holds the same filtered group names as the catalogue, so a schema-following
        // model can only name groups that have exported tools; if every group is filtered out, the
        // enum is empty.
        return new JsonObject
        {
            ["name"] = Loader,
            ["description"] =
                $"Attach the full schemas of one or more tool groups. Only the core group's tools are attached " +
                $"at first; before you call any tool below, load its group, and call the tool from your next " +
                $"step. A loaded group stays attached for the rest of the chat. Loading changes nothing in the " +
                $"project. Groups:\n{catalogue}",
            ["parameters"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["groups"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["description"] = "The groups to attach.",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "string",
                            ["enum"] = new JsonArray(groups.Select(g => (JsonNode)JsonValue.Create(g.Group)!).ToArray()),
                        },
                    },
                },
                ["required"] = new JsonArray("groups"),
            },
        };
    }

    // The tools offered at this step. Without a hosted loader everything in `offered` is offered
    // already. Otherwise the core group and the loader, plus each group attached by a `load_tools`
    // call or by a call to one of the group's tools earlier in the chat.
    public static IReadOnlyCollection<string> Attached(
        HostedToolGroupSet? groups, IReadOnlyCollection<string> offered, IEnumerable<AgentMessage> history)
    {
        // Grouping applies only when a set exists, its loader has a name, and that loader is among
        // the offered tools; in any other case every offered tool stays visible.
        if (groups is null || string.IsNullOrEmpty(groups.Loader) || !offered.Contains(groups.Loader))
            return offered;
        // The core tools and the loader itself are always attached, before any history is read.
        var active = new HashSet<string>(groups.Core ?? Array.Empty<string>(), StringComparer.Ordinal) { groups.Loader };
        // Maps each tool to its group; if a tool is listed under several groups, the first one
        // enumerated wins instead of throwing.
        var groupOf = (groups.Groups ?? new Dictionary<string, string[]>())
            .SelectMany(g => (g.Value ?? Array.Empty<string>()).Select(t => (Tool: t, Group: g.Key)))
            .GroupBy(x => x.Tool, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Group, StringComparer.Ordinal);
        // The whole history is replayed on every step, which is what keeps a loaded group attached
        // for the rest of the chat; system messages, messages with an `Origin`, and tool uses
        // without an id are not counted.
        foreach (var call in history
                     .Where(m => m.Role != AgentMessageRole.system && m.Origin is null)
                     .SelectMany(m => m.Blocks)
                     .Where(b => b.Kind == "toolUse" && !string.IsNullOrWhiteSpace(b.Id)))
        {
            // A loader call attaches every group it names; names that are not in the set are
            // ignored by `Load`.
            if (call.Name == groups.Loader)
            {
                foreach (var group in RequestedGroups(call.Input)) Load(group);
                continue;
            }
            // Calling a grouped tool directly also attaches its group, so its siblings become
            // available from then on.
            if (call.Name is not null && groupOf.TryGetValue(call.Name, out var owner)) Load(owner);
        }
        // Filtering `offered`, rather than returning `active`, keeps the offered order and drops
        // any group tool that is not offered at this step.
        return offered.Where(active.Contains).ToArray();

        // `Load` shares `active` with the loop; a group missing from the set, or a null tool list,
        // leaves it unchanged.
        void Load(string group)
        {
            if (groups.Groups?.TryGetValue(group, out var tools) == true) active.UnionWith(tools ?? Array.Empty<string>());
        }
    }

    // The names in a `load_tools` call's `groups` argument. Tolerant of anything else, like the
    // model's arguments themselves.
    public static IReadOnlyList<string> RequestedGroups(string? arguments)
    {
        // Any parse problem ends in an empty list, so a malformed call behaves like a call that
        // names no group.
        try
        {
            // Blank arguments are read as "{}"; only string items count, so
            // `{"groups":["text",3,null]}` gives ["text"].
            if (JsonNode.Parse(string.IsNullOrWhiteSpace(arguments) ? "{}" : arguments!) is JsonObject args &&
                args["groups"] is JsonArray groups)
                return groups.OfType<JsonValue>()
                    .Select(v => v.TryGetValue(out string? name) ? name : null)
                    .OfType<string>().ToArray();
        }
        catch (Exception e) when (e is JsonException or ArgumentException or InvalidOperationException)
        {
        }
        // Reached when the JSON is not an object, has no `groups` array, or failed to parse.
        return Array.Empty<string>();
    }

    // The loader's answer: the groups loaded and their tools, or the known groups when none was
    // named or a name is unknown.
    public static AgentToolExecutionResult Answer(HostedToolGroupSet groups, string? arguments)
    {
        // Duplicates are removed in their first-seen order, so naming "text" twice loads it and
        // reports it once.
        var requested = RequestedGroups(arguments).Distinct(StringComparer.Ordinal).ToArray();
        var loaded = requested.Where(g => groups.Groups?.ContainsKey(g) == true).ToArray();
        // Anything requested that is not a key of the set is unknown, including groups that `For`
        // dropped for having no offered tools.
        var unknown = requested.Except(loaded, StringComparer.Ordinal).ToArray();

        // Each loaded group gets one line listing its tools, which tells the model what its next
        // step will see.
        var lines = loaded.Select(g => $"Loaded {g}: {string.Join(", ", groups.Groups![g] ?? Array.Empty<string>())}.").ToList();
        if (loaded.Length > 0) lines.Add("Their schemas are attached from your next step.");
        // The known groups, sorted ordinally, are listed when nothing was named or some name is
        // unknown, so the model can retry with valid names.
        if (unknown.Length > 0 || requested.Length == 0)
            lines.Add((requested.Length > 0
                          ? $"Unknown group{(unknown.Length == 1 ? "" : "s")}: {string.Join(", ", unknown)}."
                          : "No group was named.")
                      + " Groups: "
                      + string.Join(", ", (groups.Groups ?? new Dictionary<string, string[]>()).Keys.Order(StringComparer.Ordinal)) + ".");

        var text = string.Join("\n", lines);
        // The call is an error only when nothing loaded; `{"groups":["text","nope"]}` succeeds
        // with the text line, the schema note and "Unknown group: nope. Groups: …", while
        // `{"groups":[]}` fails with "No group was named. Groups: …".
        return loaded.Length == 0 ? AgentToolExecutionResult.Error(text) : AgentToolExecutionResult.Ok(text);
    }
}

// The groups the target deployment actually exports, and the loader and core tools it offers.
public sealed class HostedToolGroupSet
{
    /// <summary>
    /// `Attached` treats an empty loader name as no grouping at all.
    /// </summary>
    public string Loader { get; set; } = "";
    public string[] Core { get; set; } = Array.Empty<string>();
    /// <summary>
    /// The default uses ordinal keys, but a replacement dictionary keeps whatever comparer it was
    /// built with.
    /// </summary>
    public Dictionary<string, string[]> Groups { get; set; } = new(StringComparer.Ordinal);

    // The same groups with the tools outside `offered` removed; a group left with no tools is dropped.
    public HostedToolGroupSet For(IReadOnlyCollection<string> offered)
    {
        // Tools are matched to `offered` by exact ordinal name.
        var set = new HashSet<string>(offered, StringComparer.Ordinal);
        // `Loader` is copied without checking it against `offered`; `Attached` checks that itself.
        // `Core` may end up empty but is kept, while empty groups are dropped.
        return new HostedToolGroupSet
        {
            Loader = Loader,
            Core = (Core ?? Array.Empty<string>()).Where(set.Contains).ToArray(),
            Groups = (Groups ?? new Dictionary<string, string[]>())
                .Select(g => (g.Key, Tools: (g.Value ?? Array.Empty<string>()).Where(set.Contains).ToArray()))
                .Where(g => g.Tools.Length != 0)
                .ToDictionary(g => g.Key, g => g.Tools, StringComparer.Ordinal),
        };
    }
}
