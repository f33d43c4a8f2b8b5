/*
 * Lists what ExportDialog can report: dismissal, job cancellation, or an export kind.
 */
namespace Dalrenor.App.Controls.Export;

/// <summary>Result of <see cref="ExportDialog"/>.</summary>
public enum ExportDialogAction
{
    Dismissed,
    CancelPendingJobs,
    ExportVideo,
    ExportStillFrame,
    ExportFcpXml,
    ExportXmeml,
    ExportDalrenorPackage,
}
