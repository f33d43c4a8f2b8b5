namespace Dalrenor.Core.Updates;

public enum UpdateCheckKind
{
    Unconfigured,
    UpToDate,
    UpdateAvailable,
    Error,
}

public enum UpdateDelivery
{
    InstallsPackage,
    DownloadsRelease,
    MergesSource,
}

/// <summary>
/// Stages are listed in the order an install passes through them.
/// </summary>
public enum UpdateInstallStage
{
    Checking,
    Downloading,
    Verifying,
    Installing,
    Restarting,
}

/// <summary>
/// None means the update was accepted; each other value names one reason it was refused.
/// </summary>
public enum UpdateRefusal
{
    None,
    NotAPackage,
    WrongApp,
    WrongPublisher,
    VersionMismatch,
    NotNewer,
    Unsigned,
    Tampered,
    Untrusted,
}

/// <summary>
/// Unavailable means trust could not be determined, which differs from a failed check.
/// </summary>
public enum UpdateTrustVerdict
{
    Trusted,
    Unsigned,
    Tampered,
    Untrusted,
    Unavailable,
}
