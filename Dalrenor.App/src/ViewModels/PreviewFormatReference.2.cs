namespace Dalrenor.App.ViewModels;

/// <summary>Which commonly used video format shape to overlay on the preview picture.</summary>
/// <remarks>Stored as a per-user UI preference (<see cref="PreviewToolSettings.FormatReference"/>), never in the project file.</remarks>
public enum PreviewFormatReference
{
    /// <summary>No shape — just the clean framing rectangle.</summary>
    None,

    /// <summary>Cinema scope — the 2.39:1 anamorphic shape real shots are actually delivered in (see <see cref="Dalrenor.Generation.Shots.Aspects"/>), the reference people usually mean when they say "scope".</summary>
    Scope,

    /// <summary>16:9, the broadcast standard.</summary>
    Wide,

    /// <summary>1:1, common for Instagram-style posts.</summary>
    Square,

    /// <summary>9:16, vertical/short-form.</summary>
    Portrait,
}
