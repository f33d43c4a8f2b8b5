using Dalrenor.Core.Models;

namespace Dalrenor.Core.Ui;

/// <summary>
/// Selection classification that both shells consume from one implementation.
/// </summary>
public static class SelectionSemantics
    {
    public enum Kind
        {
        None,
        Single,
        LinkedPair,
        Batch,
        }

    /// <param name="PrimaryId">
    /// For a batch this is the clip that drives the page, not the whole selection.
    /// </param>
    public sealed record Classification(Kind Kind, string? PrimaryId, string? AudioPartnerId, int Count);

    /// <summary>
    /// Classifies the committed selection. The linked pair is recognised by
    /// a shared linked id, never by track kind, and the focused id wins over
    /// input order so a multi-selection drives the page from the clip the
    /// user focused.
    /// </summary>
    public static Classification Classify(IReadOnlyList<(string Id, ClipType Type, string? LinkedId)> selected, string? focusedId)
        {
        // Count is 0 for None, 1 for Single and 2 for a linked pair; a batch keeps the full
        // selection size.
        if (selected.Count == 0) return new Classification(Kind.None, null, null, 0);
        if (selected.Count == 1) return new Classification(Kind.Single, selected[0].Id, null, 1);

        // Both members must carry the same non-empty linked id; two unlinked clips fall through to
        // a batch.
        if (selected.Count == 2
            && !string.IsNullOrEmpty(selected[0].LinkedId) && selected[0].LinkedId == selected[1].LinkedId)
            {
            // Pair identity comes from the shared linked id, never from id
            // prefixes or track kinds.  Video is the canonical primary.
            var video = selected.FirstOrDefault(c => c.Type == ClipType.video);
            var audio = selected.FirstOrDefault(c => c.Type == ClipType.audio);
            // Default tuples have a null Id, so a linked pair lacking a video or an audio clip is
            // treated as a batch.
            if (video.Id is not null && audio.Id is not null)
                return new Classification(Kind.LinkedPair, video.Id, audio.Id, 2);
            }

        // Fall back to the first selected clip when the focus is absent or
        // no longer part of the selection.
        var primary = focusedId is not null && selected.Any(c => c.Id == focusedId) ? focusedId : selected[0].Id;
        return new Classification(Kind.Batch, primary, null, selected.Count);
        }
    }
