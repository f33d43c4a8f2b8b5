/*
 * Declares records describing drag-to-new-track items and assignments and linked-audio restore
 * outcomes, and adds grade-curve helpers: AddGradeKey appends a peak with two neutral shoulders,
 * and PinGradeEndpoints merges points that share an X key and returns them ordered by X.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Export;
using Dalrenor.Core.Models;
using Dalrenor.Core.Ui;

namespace Dalrenor.Core.Session;

public static partial class EditCommands
{
    public readonly record struct NewTrackDragItem(string ClipId, int TrackIndex, ClipType MediaType, int NewStartFrame);

    public readonly record struct NewTrackDragAssignment(string ClipId, bool LandsOnNewTrack, int PreInsertTrackIndex, int PostInsertTrackIndex, int NewStartFrame);

    public sealed record RestoredLinkedAudio(string ClipId, string AudioClipId, int AudioTrackIndex);

    public sealed record SkippedLinkedAudio(string ClipId, string Reason);

    private sealed partial class GradeState
    {
        private static double Clamp01(double value) => Math.Clamp(value, 0.0, 1.0);

        internal static void AddGradeKey(List<CurvePoint> pts, double center, double y)
        {
            // Near an edge the shoulders collapse: a center of 0.03 gives X values 0.03, 0.0 and
            // 0.09, because every X is clamped to [0,1].
            pts.Add(new CurvePoint(Clamp01(center), y));
            pts.Add(new CurvePoint(Clamp01(center - 0.06), 0.5));
            pts.Add(new CurvePoint(Clamp01(center + 0.06), 0.5));
        }

        internal static List<CurvePoint> PinGradeEndpoints(List<CurvePoint> pts)
        {
            if (pts.Count == 0) return new List<CurvePoint>();

            // Ordering by distance from 0.5 makes later dictionary writes win, so among points
            // sharing a key the one farthest from neutral survives; Y values 0.5 and 0.8 at one X
            // keep 0.8.
            var retained = pts.OrderBy(p => Math.Abs(p.Y - 0.5)).ToList();
            var byX = new Dictionary<double, CurvePoint>();
            foreach (var point in retained) byX[Clamp3(point.X)] = new CurvePoint(Clamp3(point.X), Clamp3(point.Y));
            return byX.Values.OrderBy(p => p.X).ToList();
        }
    }
}
