/*
 * Declares private immutable records nested in TimelineControl, so only this control can build or
 * read them. They group the values it handles together: label layout slots, tags for transition
 * blocks and fade tabs, trim probe settings, cached waveform results and raw strip pixels. Being
 * records, they compare by value.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Dalrenor.Core.Editing;
using Dalrenor.Media.Audio;

namespace Dalrenor.App.Controls;

public sealed partial class TimelineControl : UserControl
{
    private sealed record ClipLabelSlot(
        Border Label,
        double Vx,
        double Vw,
        double Cx,
        double Cw);

    private sealed record BlockTag(TransitionBlockRef Ref, int TrackIndex);

    private sealed record TabTag(string ClipId, FadeEdge Edge);

    private sealed record TrimProbeSpec(
        string ClipId,
        int FromEdge,
        int ToEdge,
        int Cycles,
        double GlideMs,
        int PressMs,
        int HoldMs,
        int RestMs,
        double GrabPx,
        double Hz,
        bool Frames,
        bool High,
        string Out,
        bool LeftEdge);

    private sealed record WaveformEntry(
        WaveformStatus Status,
        WaveformEnvelope Envelope,
        string Detail,
        WaveformFileIdentity Source,
        DateTime LastCheckedUtc)
    {
        /// <summary>
        /// Ready entries get an empty detail string and the current UTC time as LastCheckedUtc.
        /// </summary>
        public static WaveformEntry ReadyOf(WaveformEnvelope envelope, WaveformFileIdentity identity)
            => new(WaveformStatus.Ready, envelope, "", identity, DateTime.UtcNow);

        /// <summary>
        /// Failed entries get a null envelope, so an envelope is present only on entries built by
        /// ReadyOf.
        /// </summary>
        public static WaveformEntry FailedOf(WaveformStatus status, WaveformFileIdentity identity, string detail)
            => new(status, null, detail, identity, DateTime.UtcNow);
    }

    /// <summary>
    /// Holds a pixel buffer together with its width and height.
    /// </summary>
    private sealed record StripPixels(byte[] Bgra, int Width, int Height);
}
