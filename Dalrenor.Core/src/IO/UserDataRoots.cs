using Dalrenor.Core.Account;
using Dalrenor.Environments;

namespace Dalrenor.Core.IO;

/// <summary>Where Dalrenor keeps per-user data.</summary>
public static class UserDataRoots
{
    private const string AppFolder = "Dalrenor";

    /// <summary>Hand-edited user data (templates, presets, skills): <c>~/.dalrenor</c>.</summary>
    public static string HomeRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dalrenor");

    /// <summary>The home root of the editor's earlier name, read when the current one lacks a file.</summary>
    public static string LegacyHomeRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "." + EnvCompat.ToLegacyName("DALRENOR_")!.TrimEnd('_').ToLowerInvariant());

    /// <summary>User-visible documents: projects and the project registry.</summary>
    public static string DocumentsRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create), AppFolder);

    /// <summary>Machine-local per-user state: preferences, caches, logs. A development build keeps its own,
    /// <c>Dalrenor-Dev</c>, beside the release build's.</summary>
    public static string LocalAppDataRoot =>
        HostedEndpoints.BuildEnvironment == DalrenorEnvironment.Development ? ReleaseLocalAppDataRoot + "-Dev" : ReleaseLocalAppDataRoot;

    /// <summary>The release build's local root, which a development build's is seeded from.</summary>
    public static string ReleaseLocalAppDataRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), AppFolder);

    /// <summary>Local state shared by every user of the machine.</summary>
    public static string SharedLocalAppDataRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppFolder);
}
