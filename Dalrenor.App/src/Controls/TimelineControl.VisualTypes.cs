using System;
using Dalrenor.App.Theme;
using Dalrenor.App.Controls.Shared;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Dalrenor.App.Controls;

public sealed partial class TimelineControl
{
    private static readonly TimeSpan WaveformRevalidateInterval = TimeSpan.FromSeconds(2);
    private readonly record struct BladeResolveResult(int Frame, bool SnappedToPlayhead, double ContentX);


    /// <summary>
    /// The caller's point collection is assigned as is, so later changes to it reshape this curve.
    /// </summary>
    internal static Polyline CreateTransitionCurve(PointCollection points)
    {
        var c = new Polyline { Points = points };
        c.Stroke = AppTheme.Transition.CurveBrush;
        c.StrokeThickness = 1.5;
        // Round joins and caps keep the 1.5px line smooth where the curve bends and at its ends.
        c.StrokeLineJoin = PenLineJoin.Round;
        c.StrokeStartLineCap = PenLineCap.Round;
        c.StrokeEndLineCap = PenLineCap.Round;
        // The curve is decoration only; with hit testing off, pointer input reaches the transition
        // block beneath it.
        c.IsHitTestVisible = false;
        return c;
    }

    // The Fluent track glyphs are geometry so they can be tinted. They go through the
    // shared FluentPath at a fixed 14px size inside 20px button faces.
    private static class TrackGlyph
    {
        /// <summary>
        /// Leaves 3px around each 14px glyph, for example (20 - 14) / 2 = 3.
        /// </summary>
        public const double ButtonSize = 20;

        public static FrameworkElement Eye(Brush brush) => FluentPath.At(Icons.Eye, 14, brush);
        public static FrameworkElement HiddenEye(Brush brush) => FluentPath.At(Icons.EyeOff, 14, brush);
        public static FrameworkElement Speaker(Brush brush) => FluentPath.At(Icons.Speaker2, 14, brush);
        public static FrameworkElement MutedSpeaker(Brush brush) => FluentPath.At(Icons.SpeakerMute, 14, brush);
        public static FrameworkElement LockClosed(Brush brush) => FluentPath.At(Icons.LockClosed, 14, brush);
        public static FrameworkElement LockOpen(Brush brush) => FluentPath.At(Icons.LockOpen, 14, brush);
    }

    // Transition blocks expose the standard Invoke pattern to automation clients,
    // routed through the same selection callback the pointer path uses.
    private sealed class TransitionBlockElement(Action select) : Grid
    {
        protected override Microsoft.UI.Xaml.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new Peer(this);

        private void Select() => select();

        private sealed class Peer(TransitionBlockElement owner)
            : Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer(owner),
              Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider
        {
            /// <summary>
            /// Reported as a button so screen readers announce the block as something that can be
            /// activated.
            /// </summary>
            protected override Microsoft.UI.Xaml.Automation.Peers.AutomationControlType GetAutomationControlTypeCore() =>
                Microsoft.UI.Xaml.Automation.Peers.AutomationControlType.Button;

            /// <summary>
            /// Only Invoke is answered here; every other pattern falls back to the base peer.
            /// </summary>
            protected override object? GetPatternCore(Microsoft.UI.Xaml.Automation.Peers.PatternInterface pattern) =>
                pattern == Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke ? this :
                    base.GetPatternCore(pattern);

            /// <summary>
            /// Invoke from an automation client goes through the same select callback as a pointer
            /// click, so both paths share one selection behaviour.
            /// </summary>
            public void Invoke() => owner.Select();
        }
    }

    private sealed record BlockHit(Dalrenor.Core.Editing.TransitionBlock Block,
        double X, double Y, double W, double H);
}
