using System;
using System.Linq;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Windows.Foundation;

namespace Dalrenor.App.Controls;

public sealed partial class InspectorControl : UserControl
{
    /// <summary>The percentage for the clip at a given (scrub-follow) frame, 100% = source
    /// resolution. Fractional when animated over a different base.</summary>
    private double ScalePercentAt(Clip clip, int frame)
    {
        if (clip.MediaType == ClipType.text)
        {
            // Text magnitude is the font scale, times the animated size relative to the base
            // width when a scale track is active.
            var s = ReadTextStyle(clip) ?? new TextStyle();
            // A non-positive font scale counts as 1, so the result never goes to zero or negative.
            double fs = s.FontScale > 0 ? s.FontScale : 1.0;
            // Guarding against a zero base width avoids dividing by zero. For example, font scale
            // 1.5 with animated width 300 over base width 200 gives 1.5 × 1.5 × 100 = 225.
            if (clip.ScaleTrack is { IsActive: true } && clip.Transform.Width > 1e-6)
                return fs * (clip.SizeAt(frame).Width / clip.Transform.Width) * 100;
            return fs * 100;
        }
        // Percent independent of the display fit: resolve the drawn size against the clip's
        // fit and take the ratio. A scale track, if any, varies the resolved size at the
        // given frame.
        var fit = FitFor(clip);
        // A degenerate fit has no width to divide by, so it reports the neutral 100.
        if (fit.Width <= 1e-6) return 100;
        var t = clip.ScaleTrack is { IsActive: true } ? clip.TransformAt(frame) : clip.Transform;
        // Both widths come from the same fit, so the canvas fit cancels out. A drawn width of 960
        // against a fit width of 1920 reads as 50.
        return DrawnFor(clip, t).Width / fit.Width * 100;
    }

    /// <summary>A text clip's fit: glyphs at font scale 1, centred like the clip, so the
    /// Size-percent has a 100% base to be a fraction of.</summary>
    private Transform TextBaseFit(Clip clip, TextStyle style)
    {
        // A missing session falls back to a 1920×1080 canvas. Max keeps the size at least 1 even
        // when the timeline reports zero.
        int canvasW = Math.Max(1, _session?.ActiveTimeline.Width ?? 1920);
        int canvasH = Math.Max(1, _session?.ActiveTimeline.Height ?? 1080);
        // Layout-relevant properties are copied; the font scale is reset to 1.
        var probe = new TextStyle
        {
            FontName = style.FontName, FontSize = style.FontSize, FontScale = 1.0,
            IsBold = style.IsBold, IsItalic = style.IsItalic, Alignment = style.Alignment,
        };
        return TextClipCommands.FitTransform(
            clip.TextContent ?? "", probe, canvasW, canvasH,
            clip.Transform.CenterX, clip.Transform.CenterY);
    }

    /// <summary>What's actually drawn: the given transform resolved against the clip's real
    /// source size (falling back to the transform as-is with no session).</summary>
    private Transform DrawnFor(Clip clip, Transform? overrideTransform = null)
    {
        var t = overrideTransform ?? clip.Transform;
        if (_session == null) return t;
        var src = ClipRefit.SourceSize(_session.Manifest, _session.ProjectFile.Timelines, clip);
        // With no known source size, the transform is returned unresolved.
        return src is { } s
            ? ClipPlacement.FitInBox(t, s.w, s.h,
                _session.ActiveTimeline.Width, _session.ActiveTimeline.Height)
            : t;
    }

    private Clip? FindClip(string id)
    {
        if (_session == null) return null;
        foreach (var track in _session.ActiveTimeline.Tracks)
        {
            // Only the active timeline is searched, and the first match in track order wins if ids
            // repeat.
            var c = track.Clips.FirstOrDefault(x => x.Id == id);
            if (c != null) return c;
        }
        return null;
    }
}
