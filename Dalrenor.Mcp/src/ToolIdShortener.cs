/*
 * Rewrites ids where tool calls enter and leave. Shorten replaces each UUID in text content with
 * its shortest unique prefix, and Expand walks incoming arguments and turns such prefixes back
 * into full ids. Both are given an id universe, and the caller must pass the set that is current
 * at each call. A prefix whose id has left the set passes through unexpanded. ShortIdMap builds
 * the outbound prefixes, ExpandOne resolves each inbound reference, and ExpandNode recurses
 * through nested objects and arrays to find id-bearing keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dalrenor.Mcp
{
    /// <summary>
    /// Shortens UUID ids in text results and expands shortened ids in incoming arguments.
    /// The shortened forms are unambiguous within a single id set, and inbound references
    /// resolve by unique prefix back to the exact original.
    /// </summary>
    public static class ToolIdShortener
    {
        /// <summary>
        /// ShortIdMap never emits fewer characters than this, and ExpandOne returns any shorter
        /// reference unchanged unless it is itself a full id.
        /// </summary>
        public const int PrefixFloor = 8;

        /// <summary>
        /// Matches the hyphenated 8-4-4-4-12 hex layout in either letter case.
        /// </summary>
        private static readonly Regex UuidRegex = new(
            "[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Names of properties whose string value is one id. Key matching is ordinal, so key case
        /// must be exact, and these keys are honoured at any depth.
        /// </summary>
        private static readonly HashSet<string> ScalarIdKeys = new(StringComparer.Ordinal)
        {
            "clipIdA", "clipIdB", "referenceClipId", "targetClipId",
            "clipId", "fromClipId",
            "mediaRef", "startFrameMediaRef", "endFrameMediaRef", "sourceVideoMediaRef", "videoSourceMediaRef",
            "sourceMediaRef", "captionGroupId", "timelineId", "trackId", "item", "from", "reference",
            "groupId", "memberId", "id", "markerId", "transitionId", "multicamGroupId", "folderId",
            "maskMediaRef", "subtitleMediaRef", "master",
            "exampleMediaRef",
        };

        /// <summary>
        /// Names of properties whose array elements are ids. String elements are expanded, and any
        /// other element is searched recursively.
        /// </summary>
        private static readonly HashSet<string> ArrayIdKeys = new(StringComparer.Ordinal)
        {
            "clipIds", "targetClipIds", "items", "ids", "deletes",
            "toClipIds",
            "referenceMediaRefs", "referenceImageMediaRefs", "referenceVideoMediaRefs", "referenceAudioMediaRefs",
        };

        /// <summary>Expands shortened ids in incoming argument values back to full UUIDs.</summary>
        public static JsonObject Expand(JsonObject args, IReadOnlySet<string> universe)
        {
            // Works on a deep copy, so the caller's arguments are left untouched.
            var expanded = args.DeepClone().AsObject();
            if (expanded is null)
            {
                throw new InvalidOperationException("Tool arguments must be a JSON object.");
            }

            ExpandNode(expanded, universe);
            return expanded;
        }

        /// <summary>
        /// Shortens every full id in the text content of <paramref name="result"/>.
        /// Error results are returned unchanged.
        /// </summary>
        public static ToolCallResult Shorten(ToolCallResult result, IReadOnlySet<string> universe)
        {
            // Error results pass through, and an empty universe leaves nothing to map. Content
            // items are rewritten in place and the same result instance is returned.
            if (result.IsError || universe.Count == 0) { return result; }
            var map = ShortIdMap(universe);
            if (map.Count == 0) { return result; }
            foreach (var content in result.Content)
            {
                // Only text items with non-empty text are rewritten, and the type check ignores
                // case.
                if (!string.Equals(content.Type, "text", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(content.Text)) { continue; }
                // UUIDs that are not in the universe stay as written.
                content.Text = UuidRegex.Replace(content.Text!, match =>
                    map.TryGetValue(match.Value, out var shortId) ? shortId : match.Value);
            }
            return result;
        }

        /// <summary>Shortest unique prefix (>= <see cref="PrefixFloor"/> chars) per id in the set.</summary>
        public static Dictionary<string, string> ShortIdMap(IReadOnlySet<string> ids)
        {
            // Ordinal sorting places ids that share a prefix next to each other, so checking only
            // the two neighbours finds each id's longest shared prefix with any other id.
            var ordered = ids.OrderBy(id => id, StringComparer.Ordinal).ToList();
            // Lookups ignore case, so an uppercase UUID in text still finds an id stored in
            // lowercase.
            var map = new Dictionary<string, string>(ordered.Count, StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < ordered.Count; i++)
            {
                var id = ordered[i];
                var longestSharedPrefix = 0;
                if (i > 0)
                {
                    longestSharedPrefix = Math.Max(longestSharedPrefix, CommonPrefixLength(id, ordered[i - 1]));
                }
                if (i < ordered.Count - 1)
                {
                    longestSharedPrefix = Math.Max(longestSharedPrefix, CommonPrefixLength(id, ordered[i + 1]));
                }
                // One character past the longest shared prefix makes the prefix unique. That
                // length is raised to PrefixFloor and capped at the id length. Example: neighbours
                // sharing 10 characters give 11, and sharing 3 give 8.
                var length = Math.Min(id.Length, Math.Max(PrefixFloor, longestSharedPrefix + 1));
                map[id] = id[..length];
            }
            return map;
        }

        /// <summary>
        /// Resolves a possibly shortened id against the universe: exact match wins; otherwise a
        /// unique case-insensitive prefix (of at least <see cref="PrefixFloor"/> chars) expands to
        /// the full id. Ambiguity throws with a re-read hint; no match passes through so the
        /// handler reports its own not-found sentence carrying the original reference.
        /// </summary>
        public static string ExpandOne(string reference, IReadOnlySet<string> universe)
        {
            // An exact id wins even when it is also a prefix of another id.
            if (universe.Contains(reference)) { return reference; }
            if (reference.Length < PrefixFloor) { return reference; }

            string? match = null;
            var count = 0;
            // The scan stops at the second hit because only uniqueness matters. As a result count
            // is at most 2, and the ambiguity message reports 2 however many ids match.
            foreach (var id in universe)
            {
                if (!id.StartsWith(reference, StringComparison.OrdinalIgnoreCase)) { continue; }
                count++;
                match = id;
                if (count > 1) { break; }
            }

            if (count == 1) { return match!; }
            if (count > 1) { throw new InvalidOperationException($"Ambiguous id '{reference}' matches {count} items; re-read with get_timeline or get_media for current ids."); }
            return reference;
        }

        /// <summary>
        /// Mutates the node in place. Only objects and arrays are descended, and a null node
        /// matches no case and is skipped.
        /// </summary>
        private static void ExpandNode(JsonNode node, IReadOnlySet<string> universe)
        {
            switch (node)
            {
                case JsonObject obj:
                    // Keys are copied to a list first because assigning obj[key] during
                    // enumeration would break the enumerator.
                    foreach (var key in obj.Select(kv => kv.Key).ToList())
                    {
                        var value = obj[key];
                        // A non-string value under a scalar id key, such as a number or object,
                        // falls through to the array check and then to recursion.
                        if (ScalarIdKeys.Contains(key) && value is JsonValue scalar && scalar.TryGetValue<string>(out var reference) && reference is not null)
                        {
                            obj[key] = ExpandOne(reference, universe);
                            continue;
                        }
                        if (ArrayIdKeys.Contains(key) && value is JsonArray array)
                        {
                            for (var i = 0; i < array.Count; i++)
                            {
                                if (array[i] is JsonValue element && element.TryGetValue<string>(out var elementReference) && elementReference is not null)
                                {
                                    array[i] = ExpandOne(elementReference, universe);
                                }
                                else
                                {
                                    ExpandNode(array[i]!, universe);
                                }
                            }
                            continue;
                        }
                        // Keys in neither set are searched recursively, so id keys nested inside
                        // any object are still found.
                        ExpandNode(value!, universe);
                    }
                    break;
                // Elements of arrays under non-id keys are searched, but bare strings in them are
                // never expanded.
                case JsonArray array:
                    foreach (var element in array)
                    {
                        ExpandNode(element!, universe);
                    }
                    break;
            }
        }

        /// <summary>
        /// Counts the leading characters that are ordinally equal, up to the shorter length.
        /// </summary>
        private static int CommonPrefixLength(string a, string b)
        {
            var limit = Math.Min(a.Length, b.Length);
            var i = 0;
            while (i < limit && a[i] == b[i]) { i++; }
            return i;
        }
    }
}
