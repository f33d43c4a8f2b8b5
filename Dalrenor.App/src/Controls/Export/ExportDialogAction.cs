/*
 * Result a user picks when closing the export dialog, or Dismissed.
 */
namespace Dalrenor.App.Controls.Export;

public enum ExportDialogAction
{
    Dismissed,
    CancelPendingJobs,
    ExportVideo,
    ExportStillFrame,
    ExportFcpXml,
    ExportXmeml,
    ExportDalrenorPackage
}
