namespace Dalrenor.Generation;

/// <summary>One hosted media model (video, audio or upscale) as the gateway's catalog lists it.</summary>
public sealed class HostedMediaProfile
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>"video", "audio" or "upscale".</summary>
    public string Category { get; set; } = "";
    /// <summary>Set when the whole model is off; every operation is then unavailable.</summary>
    public string? UnavailableReason { get; set; }
    public List<HostedMediaOperationProfile> Operations { get; set; } = new();
    public List<HostedMediaSettingOption> Settings { get; set; } = new();

    /// <summary>The named operation, or null when the model has none by that name.</summary>
    public HostedMediaOperationProfile? Operation(string? operation) =>
        Operations.FirstOrDefault(o => string.Equals(o.Operation, operation, StringComparison.Ordinal));
}

public sealed class HostedMediaOperationProfile
{
    public string Operation { get; set; } = "";
    public bool Available { get; set; }
    public string? UnavailableReason { get; set; }
    public bool PromptRequired { get; set; }
    public int PromptMinLength { get; set; }
    /// <summary>Zero means the operation takes no prompt.</summary>
    public int PromptMaxLength { get; set; }
    public List<HostedMediaInputSlot> Inputs { get; set; } = new();
}

/// <summary>A role an operation's inputs fill, with the media kinds it takes and how many.</summary>
public sealed class HostedMediaInputSlot
{
    public string Role { get; set; } = "";
    /// <summary>"image", "video" or "audio".</summary>
    public List<string> Kinds { get; set; } = new();
    public int Min { get; set; }
    public int Max { get; set; }
    /// <summary>Settings that the sources in this slot decide, such as a duration taken from a source video.</summary>
    public List<string> Settings { get; set; } = new();
}

/// <summary>A setting a model takes; values travel as text and the default as the gateway writes it.</summary>
public sealed class HostedMediaSettingOption
{
    public string Name { get; set; } = "";
    public string DefaultValue { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> AllowedValues { get; set; } = new();
    /// <summary>The operations the setting applies to; null or empty means all.</summary>
    public List<string>? Operations { get; set; }

    /// <summary>The values a user picks from: the allowed values, without the "(omitted)" marker of no value.</summary>
    public IEnumerable<string> ChoiceValues() => AllowedValues.Where(v => v != "(omitted)");
}

/// <summary>The largest upload the gateway takes per media kind.</summary>
public sealed class HostedMediaUploadLimits
{
    public const long DefaultImage = 20L * 1024 * 1024;
    public const long DefaultVideo = 500L * 1024 * 1024;
    public const long DefaultAudio = 100L * 1024 * 1024;

    public long Image { get; set; } = DefaultImage;
    public long Video { get; set; } = DefaultVideo;
    public long Audio { get; set; } = DefaultAudio;
}
