/*
 * Bundles a sample caption's text, style, transform, animation and canvas size into event data
 * whose get-only properties are set once by the constructor.
 */
using System;
using Dalrenor.Core.Models;

namespace Dalrenor.App.Controls;

/// <summary>A sample caption for the preview to show while caption styles are being edited.</summary>
public sealed class CaptionOverlayPreviewArgs : EventArgs
{
    /// <summary>
    /// Stores each argument as given, with no null checks and no range checks on the canvas size.
    /// </summary>
    public CaptionOverlayPreviewArgs(string text, TextStyle style, Transform transform, TextAnimation animation,
        int canvasWidth, int canvasHeight)
    {
        Text = text;
        Style = style;
        Transform = transform;
        Animation = animation;
        CanvasWidth = canvasWidth;
        CanvasHeight = canvasHeight;
    }

    public string Text { get; }

    public TextStyle Style { get; }

    public Transform Transform { get; }

    public TextAnimation Animation { get; }

    public int CanvasWidth { get; }

    public int CanvasHeight { get; }
}
