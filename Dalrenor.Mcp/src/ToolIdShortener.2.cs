using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dalrenor.Mcp;

/// <summary>
/// Display-only shortening for tool surfaces. Model-visible ids shrink to the shortest prefix unique
/// within the universe's sorted neighbors (floor 8); inputs accept full UUIDs, and short prefixes are
/// resolved against the universe (exactly one match resolves, an ambiguous prefix is an error — never a guess).
/// </summary>
public static class ToolIdShortener
{
    /// <summary>
    /// Short ids never drop below 8 characters, and shorter inputs are never expanded.
    /// </summary>
    public const int PrefixFloor = 8;

    /// <summary>Full UUID, case-insensitive — the one shape with no ambiguity to discuss.</summary>
    private static readonly Regex UuidRegex = new("[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Argument keys whose values are observed ids. Deliberately not a blanket "anything ending in Id":
    /// other identifiers reach services verbatim.
    /// </summary>
    private static readonly HashSet<string> ScalarIdKeys = new(StringComparer.Ordinal)
    {
        "clipId", "referenceClipId", "targetClipId", "mediaRef", "startFrameMediaRef", "endFrameMediaRef",
        "sourceVideoMediaRef", "videoSourceMediaRef", "sourceMediaRef", "captionGroupId", "timelineId", "trackId",
        "item",
        "from", "reference", "groupId", "memberId", "id", "markerId", "transitionId", "multicamGroupId", "folderId",
        "clipIdA", "clipIdB", "maskMediaRef", "subtitleMediaRef", "master", "fromClipId"
    };

    /// <summary>Array-valued keys whose elements are observed ids.</summary>
    private static readonly HashSet<string> ArrayIdKeys = new(StringComparer.Ordinal)
    {
        "clipIds", "targetClipIds", "items", "ids", "deletes", "referenceMediaRefs", "referenceImageMediaRefs", "referenceVideoMediaRefs", "referenceAudioMediaRefs",
        "toClipIds"
    };

    /// <summary>
    /// Expands every observed-id argument back to its full UUID via <see cref="ExpandOne"/> on a copy of
    /// the arguments. A full UUID or an unknown prefix passes through unchanged; an ambiguous prefix is an
    /// InvalidOperationException.
    /// </summary>
    public static JsonObject Expand(JsonObject args, IReadOnlySet<string> universe)
    {
        JsonObject clone = args.DeepClone().AsObject();
        // Only a null clone is rejected here; AsObject throws first for any other node type.
        if (clone is null) throw new InvalidOperationException("Tool arguments must be a JSON object.");
        ExpandNode(clone, universe);
        return clone;
    }

    /// <summary>
    /// Presentation-only: rewrites every full UUID in a successful tool result's text content to
    /// its shortened form. Error results are returned verbatim.
    /// </summary>
    public static ToolCallResult Shorten(ToolCallResult result, IReadOnlySet<string> universe)
    {
        // Error results and an empty universe are returned unchanged.
        if (result.IsError || universe.Count == 0) return result;
        Dictionary<string, string> map = ShortIdMap(universe);
        if (map.Count == 0) return result;
        foreach (TextContent part in result.Content)
        {
            if (string.Equals(part.Type, "text", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(part.Text))
                part.Text = UuidRegex.Replace(part.Text, match => map.TryGetValue(match.Value, out string? s) ? s : match.Value);
        }
        return result;
    }

    /// <summary>
    /// Id → shortest unique prefix. Length = 1 + longest common prefix with its alphabetical
    /// neighbors (checked both sides), floored at <see cref="PrefixFloor"/> and capped at the id's
    /// own length, so an id that short keeps its full form.
    /// </summary>
    public static Dictionary<string, string> ShortIdMap(IReadOnlySet<string> ids)
    {
        // Ordinal sorting puts the ids sharing the longest prefix with a given id next to it, so
        // checking the two neighbors is enough.
        List<string> ordered = [.. ids.OrderBy(id => id, StringComparer.Ordinal)];
        // Lookup ignores case so uppercase UUIDs in result text still map, although the prefix
        // keeps the stored id's case.
        Dictionary<string, string> map = new(ordered.Count, StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < ordered.Count; i++)
        {
            string id = ordered[i];
            int neighbor = 0;
            if (i > 0) neighbor = Math.Max(neighbor, CommonPrefixLength(id, ordered[i - 1]));
            if (i < ordered.Count - 1) neighbor = Math.Max(neighbor, CommonPrefixLength(id, ordered[i + 1]));
            // For example, neighbors sharing 9 leading characters give a 10-character prefix,
            // while ones sharing 3 still give 8.
            int length = Math.Min(id.Length, Math.Max(PrefixFloor, neighbor + 1));
            map[id] = id[..length];
        }
        return map;
    }

    /// <summary>
    /// Resolves one observed-id reference: a full id passes through, a prefix of at least
    /// <see cref="PrefixFloor"/> chars resolves to the single id it prefixes. An ambiguous prefix
    /// (more than one match) is an error; an unknown one passes through unchanged.
    /// Prefixes below the floor never resolve (not distinguishable from accidents).
    /// </summary>
    public static string ExpandOne(string reference, IReadOnlySet<string> universe)
    {
        // An exact match is case-sensitive; prefix matching below is not.
        if (universe.Contains(reference)) return reference;
        if (reference.Length < PrefixFloor) return reference; // honest mismatch downstream
        string? match = null;
        int count = 0;
        foreach (string id in universe)
            if (id.StartsWith(reference, StringComparison.OrdinalIgnoreCase))
            {
                count++;
                match = id;
                // Counting stops at two, so the error reports 2 whatever the actual number of
                // matches.
                if (count > 1) break;
            }
        if (count == 1) return match!;
        if (count > 1) throw new InvalidOperationException($"Ambiguous id '{reference}' matches {count} items; re-read with get_timeline or get_media for current ids.");
        return reference;
    }

    private static void ExpandNode(JsonNode? node, IReadOnlySet<string> universe)
    {
        if (node is JsonObject obj)
        {
            // Keys are copied first because assigning obj[key] during enumeration would modify the
            // collection being iterated.
            foreach (string key in obj.Select(kv => kv.Key).ToList())
            {
                JsonNode? value = obj[key];
                // Only string values under a listed key are expanded; numbers and objects under
                // the same key are walked or left as they are.
                if (ScalarIdKeys.Contains(key) && value is JsonValue scalar && scalar.TryGetValue(out string? text) && text is not null)
                {
                    obj[key] = ExpandOne(text, universe);
                    continue;
                }
                if (ArrayIdKeys.Contains(key) && value is JsonArray array)
                {
                    for (int i = 0; i < array.Count; i++)
                    {
                        // Non-string array elements, such as objects, are searched recursively for
                        // further id keys.
                        if (array[i] is JsonValue element && element.TryGetValue(out string? elementText) && elementText is not null)
                            array[i] = ExpandOne(elementText, universe);
                        else
                            ExpandNode(array[i], universe);
                    }
                    continue;
                }
                ExpandNode(value, universe);
            }
        }
        else if (node is JsonArray items)
        {
            foreach (JsonNode? item in items) ExpandNode(item, universe);
        }
    }

    private static int CommonPrefixLength(string a, string b)
    {
        int limit = Math.Min(a.Length, b.Length);
        int length = 0;
        while (length < limit && a[length] == b[length]) length++;
        return length;
    }
}
