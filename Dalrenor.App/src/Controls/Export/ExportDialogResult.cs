using Dalrenor.Core.Export;
using Dalrenor.Core.Models;

namespace Dalrenor.App.Controls.Export;

/// <summary>
/// Parameters returned by the export dialog.
/// </summary>
public sealed record ExportDialogResult(
    ExportDialogAction Action,
    ExportPreset? Preset = null,
    string? OutputPath = null,
    bool PreferHardware = true,
    ExportRange? Range = null,
    StillImageFormat StillFormat = StillImageFormat.Png,
    int StillFrame = 0,
    int? StillWidth = null,
    int? StillHeight = null);
