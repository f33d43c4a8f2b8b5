/*
 * Holds the probed properties of one video stream; Matches checks a clock rate against ProbedRate
 * when it is set, and otherwise against the stored FrameRate value.
 */
using System.Collections.Generic;
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Export;

public sealed record VideoStreamInfo(
    string CodecName,
    string Profile,
    int Width,
    int Height,
    string PixelFormat,
    double FrameRate,
    string ColorPrimaries,
    string ColorTransfer,
    string ColorSpace,
    string ColorRange,
    IReadOnlyList<double> KeyframeSeconds,
    IReadOnlyList<VideoPacket>? Packets = null,
    string? ContainerFormat = null,
    bool Reshaped = false) {
    public FrameRate? ProbedRate { get; init; }

    /// <summary>
    /// Both comparisons are exact; when ProbedRate is set it decides alone, whatever FrameRate
    /// holds.
    /// </summary>
    public bool Matches(FrameRate clock) =>
        ProbedRate is { } probed ? probed == clock : FrameRate.Equals(clock.FramesPerSecond);
}
