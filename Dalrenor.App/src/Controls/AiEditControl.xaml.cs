/*
 * Binds an AI editing panel to one session and one selected asset. Bind sets which controls are
 * visible and enabled from the session's package path and the asset's generation status in the
 * manifest. The generate, edit and upscale buttons forward a request with the prompt text to
 * GenerationPanelRequests. Cancel and retry go to ToolExecutor and then raise MediaLibraryChanged.
 * Both paths do nothing if the bound session is no longer the current one.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalrenor.App.Services;
using Dalrenor.App.Controls.Shared;
using Dalrenor.Generation;
using Dalrenor.Core.Session;
using Dalrenor.Mcp;

namespace Dalrenor.App.Controls;

/// <summary>
/// AI editing panel — prompt, Generate buttons, and cancel/retry for the selected asset.
/// </summary>
public sealed partial class AiEditControl : UserControl
{
    /// <summary>
    /// Set only by Bind. It is compared with AppSession.Current.Session so that a stale panel
    /// ignores clicks.
    /// </summary>
    private ProjectSession? _session;
    /// <summary>
    /// Null when no asset is selected. Edit and Upscale are then hidden, and ChangeJob returns
    /// early.
    /// </summary>
    private string? _mediaRef;

    // ----- lifecycle --------------------------------------------------------

    public AiEditControl() { this.InitializeComponent(); }

    /// <summary>
    /// Fired after a job is cancelled or retried so the library/preview can show the change
    /// immediately rather than waiting for the next session event.
    /// </summary>
    public event EventHandler? MediaLibraryChanged;

    // ----- public API -------------------------------------------------------

    public void Bind(ProjectSession session, string? mediaRef, string? kind, bool canUpscale, bool visible)
    {
        _session  = session;
        _mediaRef = mediaRef;

        Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

        // A null session, or one without a package path, disables every generation control.
        bool canRun = !string.IsNullOrEmpty(session?.PackagePath);
        FakeBanner.Visibility = ToolExecutor.IsFakeGenerationActive() ? Visibility.Visible : Visibility.Collapsed;
        UnconfiguredLabel.Visibility = canRun ? Visibility.Collapsed : Visibility.Visible;
        UnconfiguredLabel.Text = "Save the project before generating.";
        GenerateVideoBtn.IsEnabled = PromptBox.IsEnabled = canRun;
        GenerateImageBtn.IsEnabled = canRun;
        // Visibility and enablement are separate, so an unsaved project shows Edit but disabled.
        EditImageBtn.Visibility = kind == "image" && mediaRef != null ? Visibility.Visible : Visibility.Collapsed;
        EditImageBtn.IsEnabled = canRun;
        UpscaleBtn.Visibility = canUpscale && mediaRef != null ? Visibility.Visible : Visibility.Collapsed;
        UpscaleBtn.IsEnabled = canRun;

        // A null ref or an unmatched id leaves the status null. Cancel and Retry then stay
        // disabled.
        var entry = session?.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef);
        string? genStatus = entry?.GenerationStatus;
        // These three statuses count as a running job that can be cancelled.
        bool inFlight = genStatus is "preparing" or "generating" or "downloading";
        CancelBtn.IsEnabled = inFlight;
        // Retry needs a status that starts with "failed:" and a saved backend job id. A null
        // status yields null, which "== true" turns into false.
        RetryBtn.IsEnabled  = genStatus?.StartsWith("failed:", StringComparison.Ordinal) == true
                              && entry?.GenerationInput?.BackendJobId is not null;

        // The raw status string is shown as is. Any earlier error is hidden on rebind.
        StatusLabel.Text = genStatus ?? "";
        ErrorLabel.Visibility = Visibility.Collapsed;
    }

    // ----- generation -------------------------------------------------------

    private void Open(GenerationKind kind, string? operation = null, string? source = null)
    {
        if (!ReferenceEquals(_session, AppSession.Current.Session)) return;
        // The prompt text is sent for every kind, including edits and upscales.
        GenerationPanelRequests.Open(new GenerationPanelRequest(kind, source, operation, PromptBox.Text));
    }

    private void GenerateImage_Click(object sender, RoutedEventArgs e) => Open(GenerationKind.Image);
    private void GenerateVideo_Click(object sender, RoutedEventArgs e) => Open(GenerationKind.Video);

    /// <summary>
    /// Editing reuses the still-image kind with an operation name and the selected asset as its
    /// source.
    /// </summary>
    private void EditImage_Click(object sender, RoutedEventArgs e) =>
        Open(GenerationKind.Image, "edit_image", _mediaRef);

    /// <summary>
    /// The named argument skips the operation parameter, leaving it null.
    /// </summary>
    private void Upscale_Click(object sender, RoutedEventArgs e) =>
        Open(GenerationKind.Upscale, source: _mediaRef);

    // ----- cancel / retry ---------------------------------------------------

    private void Cancel_Click(object sender, RoutedEventArgs e) => ChangeJob(retry: false);

    private void Retry_Click(object sender, RoutedEventArgs e) => ChangeJob(retry: true);

    private void ChangeJob(bool retry)
    {
        if (_mediaRef is null || !ReferenceEquals(_session, AppSession.Current.Session)) return;
        try
        {
            // The boolean reports whether a pending job was actually found and changed.
            bool acted = retry ? ToolExecutor.RetryGeneration(_mediaRef)
                               : ToolExecutor.CancelInFlightGeneration(_mediaRef);
            StatusLabel.Text = acted
                ? (retry ? "Resuming saved job…" : "Cancellation requested…")
                : "No pending job for this asset.";
            // Raised even when nothing was acted on, but not when an exception is thrown.
            MediaLibraryChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // The status label keeps its previous text, and only the error label shows the
            // failure.
            ErrorLabel.Text = ex.Message;
            ErrorLabel.Visibility = Visibility.Visible;
        }
    }
}
