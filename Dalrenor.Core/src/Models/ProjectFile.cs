using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Models;

/// <summary>
/// The project document (project.json): its timelines, which of them are open and active, their
/// view states and the multicam groups cut from its media.
/// </summary>
public sealed class ProjectFile
{
    [JsonPropertyName("timelines")]
    public List<Timeline> Timelines { get; set; } = new();

    [JsonPropertyName("activeTimelineId")]
    public string? ActiveTimelineId { get; set; }

    /// <summary>Timelines open as editor tabs, in tab order.</summary>
    [JsonPropertyName("openTimelineIds")]
    public List<string> OpenTimelineIds { get; set; } = new();

    /// <summary>Per-timeline viewport, keyed by timeline id.</summary>
    [JsonPropertyName("viewStates")]
    public Dictionary<string, TimelineViewState>? ViewStates { get; set; }

    [JsonPropertyName("multicamGroups")]
    public List<MulticamSource>? MulticamGroups { get; set; }

    public static ProjectFile Decode(byte[] utf8Json) =>
        JsonSerializer.Deserialize<ProjectFile>(JsonOptions.StripUtf8Bom(utf8Json), JsonOptions.ForProject)
        ?? throw new JsonException("project file is null");

    public byte[] Encode() => JsonSerializer.SerializeToUtf8Bytes(this, JsonOptions.ForProject);
}

/// <summary>A multicam group: synced recordings of one event, each a camera angle, a mic or both.</summary>
public sealed class MulticamSource
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = Timeline.NewId();

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("members")]
    public List<MulticamMember> Members { get; set; } = new();

    /// <summary>The member the others are synced against.</summary>
    [JsonPropertyName("masterMemberId")]
    public string? MasterMemberId { get; set; }

    [JsonIgnore]
    public IEnumerable<MulticamMember> Angles => Members.Where(m => m.ProvidesVideo);

    [JsonIgnore]
    public IEnumerable<MulticamMember> Mics => Members.Where(m => m.Kind != MulticamMemberKind.angle);

    public MulticamMember? MemberByMediaRef(string? mediaRef) => Members.FirstOrDefault(m => m.MediaRef == mediaRef);

    public MulticamMember? MemberLabeled(string label) =>
        Members.FirstOrDefault(m => string.Equals(m.AngleLabel, label, StringComparison.OrdinalIgnoreCase));
}

public sealed class MulticamMember
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = Timeline.NewId();

    [JsonPropertyName("mediaRef")]
    public string MediaRef { get; set; } = "";

    [JsonPropertyName("kind")]
    public MulticamMemberKind Kind { get; set; } = MulticamMemberKind.angle;

    [JsonPropertyName("angleLabel")]
    public string AngleLabel { get; set; } = "";

    [JsonPropertyName("sync")]
    public MulticamSyncMap Sync { get; set; } = new();

    [JsonIgnore]
    public bool ProvidesVideo => Kind != MulticamMemberKind.mic;

    /// <summary>Synced against the master, or pinned by hand.</summary>
    [JsonIgnore]
    public bool Usable => Sync.Locked || Sync.Confidence > 0;

    /// <summary>Group frame of the member's first source frame: group frame = source frame + offset.</summary>
    public int OffsetFrames(double fps) => (int)Math.Round(Sync.OffsetSeconds * fps);

    public int TrimFrameAtGroupFrame(int groupFrame, double fps) => groupFrame - OffsetFrames(fps);

    /// <summary>Group frames the recording covers.</summary>
    public (int start, int end) Coverage(double durationSeconds, double fps)
    {
        int start = OffsetFrames(fps);
        return (start, start + (int)Math.Round(durationSeconds * fps));
    }
}

/// <summary>How a member lines up with the group's master.</summary>
public sealed class MulticamSyncMap
{
    [JsonPropertyName("offsetSeconds")]
    public double OffsetSeconds { get; set; }

    [JsonPropertyName("confidence")]
    public double Confidence { get; set; }

    /// <summary>A pinned offset that sync leaves alone.</summary>
    [JsonPropertyName("locked")]
    public bool Locked { get; set; }
}
