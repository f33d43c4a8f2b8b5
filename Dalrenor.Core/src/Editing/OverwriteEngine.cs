namespace Dalrenor.Core.Editing;

/// <summary>
/// Plans an overwrite: what happens to the clips on a track when a new clip covers the frames
/// [start, end). Clips inside go, clips reaching in lose the covered part, and a clip spanning the
/// whole range is split around it.
/// </summary>
public static class OverwriteEngine
{
    public sealed record ClipSpan(string Id, int StartFrame, int EndFrame, int TrimStartFrame, double Speed);

    public abstract record Action
    {
        public sealed record Remove(string ClipId) : Action;

        /// <summary>The clip's tail is covered: it ends at the range start.</summary>
        public sealed record TrimEnd(string ClipId, int NewDuration) : Action;

        /// <summary>The clip's head is covered: it starts at the range end.</summary>
        public sealed record TrimStart(string ClipId, int NewStartFrame, int NewTrimStart, int NewDuration) : Action;

        public sealed record Split(
            string LeftId,
            int LeftDuration,
            string RightId,
            int RightStartFrame,
            int RightTrimStart,
            int RightDuration) : Action;
    }

    public static IReadOnlyList<Action> ComputeOverwrite(IReadOnlyList<ClipSpan> spans, int start, int end)
    {
        var actions = new List<Action>();
        if (end <= start) return actions;
        foreach (var span in spans)
        {
            if (span.EndFrame <= start || span.StartFrame >= end) continue;
            // Source frames skipped when the clip resumes at the range end.
            int resumeTrim = span.TrimStartFrame + (int)Math.Round((end - span.StartFrame) * span.Speed);
            if (span.StartFrame >= start && span.EndFrame <= end)
                actions.Add(new Action.Remove(span.Id));
            else if (span.StartFrame < start && span.EndFrame > end)
                actions.Add(new Action.Split(span.Id, start - span.StartFrame, Models.Timeline.NewId(), end, resumeTrim, span.EndFrame - end));
            else if (span.StartFrame < start)
                actions.Add(new Action.TrimEnd(span.Id, start - span.StartFrame));
            else
                actions.Add(new Action.TrimStart(span.Id, end, resumeTrim, span.EndFrame - end));
        }
        return actions;
    }
}
