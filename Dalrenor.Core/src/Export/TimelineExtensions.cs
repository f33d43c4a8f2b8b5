/*
 * Collects, breadth-first, the nested timelines reached from a timeline through its sequence
 * clips, resolving each clip's MediaRef with a caller-supplied callback.
 */
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Export
{
    public static class TimelineExtensions
    {
        /// <summary>
        /// Returns the reachable timelines in breadth-first order, without the starting timeline
        /// and with each id at most once. maxDepth 1 yields only direct children, and 0 yields an
        /// empty list.
        /// </summary>
        public static List<Timeline> GetReachableTimelines(
            this Timeline timeline,
            Func<string, Timeline?> resolve,
            int maxDepth = int.MaxValue,
            Func<Timeline, bool>? include = null)
        {
            var result = new List<Timeline>();
            // Putting the root id in visited first stops a cycle from leading back to the root.
            // The list plus head index acts as a queue.
            var visited = new HashSet<string> { timeline.Id };
            var queue = new List<(Timeline tl, int depth)> { (timeline, 0) };
            int head = 0;

            while (head < queue.Count)
            {
                var (current, depth) = queue[head++];
                if (depth >= maxDepth) continue;

                var references = current.Tracks
                    .SelectMany(track => track.Clips)
                    .Where(clip => clip.SourceClipType == ClipType.sequence);

                foreach (var clip in references)
                {
                    // An id is marked as visited before it is resolved or filtered, so an
                    // unresolvable or excluded id is not retried when another clip refers to it.
                    if (!visited.Add(clip.MediaRef)) continue;

                    var nested = resolve(clip.MediaRef);
                    if (nested is null) continue;
                    // An excluded child's descendants are not traversed either.
                    if (include is not null && !include(nested)) continue;

                    result.Add(nested);
                    queue.Add((nested, depth + 1));
                }
            }

            return result;
        }
    }
}
