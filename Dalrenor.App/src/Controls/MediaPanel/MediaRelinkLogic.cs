using System;
using System.IO;

namespace Dalrenor.App.Controls.MediaPanel;

/// <summary>Which media entries the single-file relink offers to re-point.</summary>
internal static class MediaRelinkLogic
{
    /// <summary>
    /// True for a package-relative path outside the package's <c>media/</c> folder: a file the
    /// project keeps for itself (such as a generated preview), not one the user brought in.
    /// </summary>
    public static bool IsInternalOrPreviewModel(string? recordedPath) =>
        !string.IsNullOrWhiteSpace(recordedPath)
        && !Path.IsPathRooted(recordedPath)
        && !recordedPath.Replace('\\', '/').StartsWith("media/", StringComparison.OrdinalIgnoreCase);
}
