namespace Dalrenor.Generation;

/// <summary>The gateway's hosted image models and which of their operations it takes now.</summary>
public sealed class HostedImageCatalog
{
    public string Version { get; set; } = "";
    public bool DevelopmentPrices { get; set; }
    public bool Configured { get; set; }
    public bool AcceptJobs { get; set; }
    public bool QualificationOwner { get; set; }
    public List<string> EnabledOperations { get; set; } = new();
    public List<HostedImageProfile> Models { get; set; } = new();

    public HostedImageProfile? Get(string modelId) =>
        Models.FirstOrDefault(m => string.Equals(m.Id, modelId, StringComparison.OrdinalIgnoreCase));

    /// <summary>Same rule as the media catalog: gateway switches, then the operation, then the allow-list.</summary>
    public bool IsAvailable(HostedImageProfile profile, string? operation)
    {
        if (!Configured || !AcceptJobs || profile.UnavailableReason is not null) return false;
        if (profile.Operation(operation) is not { Available: true }) return false;
        return QualificationOwner
            || EnabledOperations.Contains($"{profile.Id}:{operation}", StringComparer.Ordinal);
    }
}

public sealed class HostedImageProfile
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Name => DisplayName;
    public string? UnavailableReason { get; set; }
    public List<HostedImageOperationProfile> Operations { get; set; } = new();
    public List<HostedImageSettingOption> Settings { get; set; } = new();

    public HostedImageOperationProfile? Operation(string? operation) =>
        Operations.FirstOrDefault(o => string.Equals(o.Operation, operation, StringComparison.Ordinal));
}

public sealed class HostedImageOperationProfile
{
    /// <summary><see cref="HostedImageOperations.Generate"/> or <see cref="HostedImageOperations.Edit"/>.</summary>
    public string Operation { get; set; } = "";
    public bool Available { get; set; }
    public string? UnavailableReason { get; set; }
    public int MinInputs { get; set; }
    public int MaxInputs { get; set; }
    public int MaxOutputs { get; set; } = 1;
    public bool SupportsMask { get; set; }
}

public sealed class HostedImageSettingOption
{
    public string Name { get; set; } = "";
    public string DefaultValue { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> AllowedValues { get; set; } = new();
    public List<string>? Operations { get; set; }
}
