/*
 * Core model enums for clips, export settings, keyframe interpolation, multicam members, ProRes
 * profiles, text alignment, transitions and codecs.
 */
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Models;

public enum ClipType
{
    video,
    audio,
    image,
    text,
    lottie,
    sequence,
    subtitle,
}

/// <summary>
/// ExportQuality, ExportResolution, ProResProfile, TransitionType and VideoCodec use their own
/// converters, so those converters, not these member names, decide their JSON spelling.
/// </summary>
[JsonConverter(typeof(ExportQualityConverter))]
public enum ExportQuality
{
    Standard,
    High,
    Maximum,
}

[JsonConverter(typeof(ExportResolutionConverter))]
public enum ExportResolution
{
    R720p,
    R1080p,
    R1440p,
    R4k,
    MatchTimeline,
}

public enum Interpolation
{
    linear,
    hold,
    smooth,
}

/// <summary>
/// Read and written by name through the string converter as angle, mic or both.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MulticamMemberKind
{
    angle,
    mic,
    both,
}

[JsonConverter(typeof(ProResProfileConverter))]
public enum ProResProfile
{
    Proxy,
    Lt,
    Standard,
    Hq,
    Profile4444,
}

public enum TextAlignment
{
    Left,
    Center,
    Right,
}

[JsonConverter(typeof(TransitionTypeJsonConverter))]
public enum TransitionType
{
    CrossDissolve,
    FadeToBlack,
    FadeToWhite,
    SlideLeft,
    SlideRight,
    SlideUp,
    SlideDown,
    Wipe,
    ConstantPower,
    EqualGain,
}

[JsonConverter(typeof(VideoCodecConverter))]
public enum VideoCodec
{
    H264,
    H265,
    ProRes,
    HevcHdr,
}
