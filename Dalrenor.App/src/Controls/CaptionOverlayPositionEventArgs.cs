using System;

namespace Dalrenor.App.Controls;

/// <summary>The caption overlay's centre point, and whether the move has finished.</summary>
public sealed class CaptionOverlayPositionEventArgs : EventArgs
{
    /// <summary>
    /// Raised repeatedly while the overlay is being moved. IsFinal tells the last event apart from
    /// the intermediate ones.
    /// </summary>
    public CaptionOverlayPositionEventArgs(double centerX, double centerY, bool isFinal)
    {
        CenterX = centerX;
        CenterY = centerY;
        IsFinal = isFinal;
    }

    public double CenterX { get; }

    public double CenterY { get; }

    public bool IsFinal { get; }
}
