/*
 * Finds transcript segments that contain every query term, compared as case-insensitive
 * substrings. Terms come from splitting on whitespace and trimming punctuation from their ends.
 * Hits come in asset order, then segment order, and the search stops once the limit is reached. An
 * asset with no segments but some text is matched as a whole, with zero times.
 */
namespace Dalrenor.Core.Transcription;

/// <summary>
/// Lexical AND match across multiple terms (case-insensitive).
/// </summary>
public static class TranscriptSearch
{
    public sealed record Hit(string MediaRef, double StartSeconds, double EndSeconds, string Text);

    public static IReadOnlyList<Hit> Search(
        string query,
        IEnumerable<(string MediaRef, TranscriptionResult Result)> assets,
        int limit = 20)
    {
        var terms = Terms(query);
        if (terms.Count == 0)
            return Array.Empty<Hit>();

        // A non-positive limit becomes 20, and the result is clamped to 1..100, so 500 becomes
        // 100.
        limit = Math.Clamp(limit <= 0 ? 20 : limit, 1, 100);
        var hits = new List<Hit>();
        foreach (var (mediaRef, result) in assets)
        {
            // An asset with neither segments nor text yields no hit.
            if (result.Segments.Count == 0 && !string.IsNullOrWhiteSpace(result.Text))
            {
                if (Matches(result.Text, terms))
                {
                    hits.Add(new Hit(mediaRef, 0, 0, result.Text));
                    if (hits.Count >= limit)
                        return hits;
                }
                continue;
            }

            foreach (var seg in result.Segments)
            {
                if (Matches(seg.Text, terms))
                {
                    hits.Add(new Hit(mediaRef, seg.Start, seg.End, seg.Text));
                    if (hits.Count >= limit)
                        return hits;
                }
            }
        }
        return hits;
    }

    public static IReadOnlyList<string> Terms(string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return Array.Empty<string>();
        return query
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => t.Trim().Trim(',', '.', '!', '?', ';', ':', '"', '\'', '(', ')', '[', ']', '{', '}'))
            .Where(t => t.Length > 0)
            .ToList();
    }

    public static bool Matches(string text, IReadOnlyList<string> terms)
    {
        if (terms.Count == 0)
            return false;
        // Each term is checked on its own as a substring, so "cat" matches "concatenate".
        return terms.All(term => text.Contains(term, StringComparison.InvariantCultureIgnoreCase));
    }
}
