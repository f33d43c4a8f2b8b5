using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Models;

/// <summary>
/// One clip on a timeline track. Timing is in timeline frames; keyframe tracks hold clip-relative
/// frames (0 is the clip's first frame).
/// </summary>
public sealed class Clip
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = Timeline.NewId();

    /// <summary>Manifest entry id (or nested timeline id) this clip plays.</summary>
    [JsonPropertyName("mediaRef")]
    public string MediaRef { get; set; } = "";

    [JsonPropertyName("mediaType")]
    public ClipType MediaType { get; set; } = ClipType.video;

    /// <summary>Type of the media the clip was cut from (an audio clip taken from a video is video).</summary>
    [JsonPropertyName("sourceClipType")]
    public ClipType SourceClipType { get; set; } = ClipType.video;

    [JsonPropertyName("startFrame")]
    public int StartFrame { get; set; }

    [JsonPropertyName("durationFrames")]
    public int DurationFrames { get; set; }

    /// <summary>Source frames skipped before the clip's first frame.</summary>
    [JsonPropertyName("trimStartFrame")]
    public int TrimStartFrame { get; set; }

    /// <summary>Source frames left unused after the clip's last frame.</summary>
    [JsonPropertyName("trimEndFrame")]
    public int TrimEndFrame { get; set; }

    [JsonPropertyName("speed")]
    public double Speed { get; set; } = 1.0;

    /// <summary>Linear gain; the volume track adds decibels on top of it.</summary>
    [JsonPropertyName("volume")]
    public double Volume { get; set; } = 1.0;

    [JsonPropertyName("fadeInFrames")]
    public int FadeInFrames { get; set; }

    [JsonPropertyName("fadeOutFrames")]
    public int FadeOutFrames { get; set; }

    [JsonPropertyName("fadeInInterpolation")]
    public Interpolation FadeInInterpolation { get; set; } = Interpolation.linear;

    [JsonPropertyName("fadeOutInterpolation")]
    public Interpolation FadeOutInterpolation { get; set; } = Interpolation.linear;

    [JsonPropertyName("opacity")]
    public double Opacity { get; set; } = 1.0;

    [JsonPropertyName("transform")]
    public Transform Transform { get; set; } = new();

    [JsonPropertyName("crop")]
    public Crop Crop { get; set; } = new();

    [JsonPropertyName("linkGroupId")]
    public string? LinkGroupId { get; set; }

    [JsonPropertyName("captionGroupId")]
    public string? CaptionGroupId { get; set; }

    [JsonPropertyName("multicamGroupId")]
    public string? MulticamGroupId { get; set; }

    [JsonPropertyName("textContent")]
    public string? TextContent { get; set; }

    /// <summary>Serialized <see cref="Models.TextStyle"/>, kept as written.</summary>
    [JsonPropertyName("textStyle")]
    public JsonElement? TextStyle { get; set; }

    /// <summary>Serialized <see cref="Models.TextAnimation"/>, kept as written.</summary>
    [JsonPropertyName("textAnimation")]
    public JsonElement? TextAnimation { get; set; }

    [JsonPropertyName("wordTimings")]
    public List<WordTiming>? WordTimings { get; set; }

    /// <summary>Replaces <see cref="Opacity"/> while active.</summary>
    [JsonPropertyName("opacityTrack")]
    public KeyframeTrack<double>? OpacityTrack { get; set; }

    /// <summary>Top-left corner, normalized; replaces the transform's position while active.</summary>
    [JsonPropertyName("positionTrack")]
    public KeyframeTrack<AnimPair>? PositionTrack { get; set; }

    /// <summary>Width and height, normalized; replaces the transform's size while active.</summary>
    [JsonPropertyName("scaleTrack")]
    public KeyframeTrack<AnimPair>? ScaleTrack { get; set; }

    [JsonPropertyName("rotationTrack")]
    public KeyframeTrack<double>? RotationTrack { get; set; }

    [JsonPropertyName("cropTrack")]
    public KeyframeTrack<Crop>? CropTrack { get; set; }

    /// <summary>Decibels added to <see cref="Volume"/>.</summary>
    [JsonPropertyName("volumeTrack")]
    public KeyframeTrack<double>? VolumeTrack { get; set; }

    [JsonPropertyName("effects")]
    public List<Effect>? Effects { get; set; }

    [JsonPropertyName("blendMode")]
    public string? BlendMode { get; set; }

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonIgnore]
    public int EndFrame => StartFrame + DurationFrames;

    /// <summary>Source frames the clip plays through at its speed.</summary>
    [JsonIgnore]
    public int SourceFramesConsumed => (int)Math.Round(DurationFrames * Speed);

    /// <summary>Nested timelines play at their own rate.</summary>
    [JsonIgnore]
    public bool SupportsRetiming => MediaType != ClipType.sequence && SourceClipType != ClipType.sequence;

    public bool Contains(int frame) => frame >= StartFrame && frame < EndFrame;

    /// <summary>Keeps each fade within the clip's duration.</summary>
    public void ClampFadesToDuration()
    {
        var duration = Math.Max(0, DurationFrames);
        FadeInFrames = Math.Clamp(FadeInFrames, 0, duration);
        FadeOutFrames = Math.Clamp(FadeOutFrames, 0, duration);
    }

    /// <summary>
    /// Fade factor at a timeline frame: the lower of the fade-in and fade-out ramps, 0 outside the
    /// clip.
    /// </summary>
    public double FadeMultiplier(int timelineFrame)
    {
        int rel = timelineFrame - StartFrame;
        if (rel < 0 || rel > DurationFrames) return 0;
        double a = 1, b = 1;
        if (FadeInFrames > 0)
            a = Ramp(Math.Min(1.0, rel / (double)FadeInFrames), FadeInInterpolation);
        if (FadeOutFrames > 0)
            b = Ramp(Math.Min(1.0, (DurationFrames - rel) / (double)FadeOutFrames), FadeOutInterpolation);
        return Math.Min(a, b);
    }

    private static double Ramp(double t, Interpolation interpolation) =>
        interpolation == Interpolation.smooth ? KeyframeMath.Smoothstep(t) : t;

    /// <summary>Opacity from the track (or the static value), without fades.</summary>
    public double RawOpacityAt(int timelineFrame) =>
        KeyframeMath.Sample(OpacityTrack, timelineFrame - StartFrame, Opacity);

    public double OpacityAt(int timelineFrame) => RawOpacityAt(timelineFrame) * FadeMultiplier(timelineFrame);

    /// <summary>Linear gain: clip volume, volume track decibels and fades.</summary>
    public double VolumeAt(int timelineFrame) =>
        Volume * VolumeScale.LinearFromDb(KeyframeMath.Sample(VolumeTrack, timelineFrame - StartFrame, 0.0))
        * FadeMultiplier(timelineFrame);

    public double RotationAt(int timelineFrame) =>
        KeyframeMath.Sample(RotationTrack, timelineFrame - StartFrame, Transform.Rotation);

    public (double Width, double Height) SizeAt(int timelineFrame)
    {
        var size = KeyframeMath.Sample(ScaleTrack, timelineFrame - StartFrame, new AnimPair(Transform.Width, Transform.Height));
        return (size.A, size.B);
    }

    public (double X, double Y) TopLeftAt(int timelineFrame)
    {
        if (PositionTrack is not { IsActive: true })
        {
            // Without a position track the center stays put while the size animates.
            var (width, height) = SizeAt(timelineFrame);
            return (Transform.CenterX - width / 2.0, Transform.CenterY - height / 2.0);
        }
        var corner = KeyframeMath.Sample(PositionTrack, timelineFrame - StartFrame, new AnimPair());
        return (corner.A, corner.B);
    }

    /// <summary>The transform with every track sampled at the frame.</summary>
    public Transform TransformAt(int timelineFrame)
    {
        var (width, height) = SizeAt(timelineFrame);
        var (x, y) = TopLeftAt(timelineFrame);
        var transform = Transform.FromTopLeft(x, y, width, height);
        transform.Rotation = RotationAt(timelineFrame);
        transform.FlipHorizontal = Transform.FlipHorizontal;
        transform.FlipVertical = Transform.FlipVertical;
        return transform;
    }

    public Crop CropAt(int timelineFrame) => KeyframeMath.Sample(CropTrack, timelineFrame - StartFrame, Crop);

    /// <summary>
    /// Timeline frame where a moment of the source plays, or null when the clip doesn't show it.
    /// </summary>
    public int? TimelineFrameFromSourceSeconds(double sourceSeconds, double fps)
    {
        double sourceFrame = sourceSeconds * fps - TrimStartFrame;
        if (sourceFrame < 0 || Speed <= 0) return null;
        int frame = StartFrame + (int)Math.Floor(sourceFrame / Speed);
        return Contains(frame) ? frame : null;
    }
}
