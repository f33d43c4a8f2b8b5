/*
 * Shows the generation actions and status for one media asset. Bind stores the session and media
 * reference and sets each control's visibility and enabled state from them. Generate, edit and
 * upscale clicks send a request with the prompt text through GenerationPanelRequests. Cancel and
 * retry call ToolExecutor directly, then raise MediaLibraryChanged. Every action does nothing
 * unless the bound session is still AppSession's current session, so Bind must run again whenever
 * the session changes.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.App.Services;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Generation;
using Dalrenor.Mcp;

namespace Dalrenor.App.Controls;

/// <summary>
/// Drawer control for the AI Edit section: prompt box + Generate buttons + fake banner
/// + unconfigured notice.
/// </summary>
public sealed partial class AiEditControl : UserControl
{
    ProjectSession? _session;
    string? _mediaRef;
    public event EventHandler? MediaLibraryChanged;

    public AiEditControl()
    {
        InitializeComponent();
    }

    public void Bind(ProjectSession? session, string? mediaRef, string? kind, bool canUpscale, bool visible)
    {
        _session = session;
        _mediaRef = mediaRef;
        Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

        // A session counts only once it has a non-empty package path, meaning a saved project; the
        // prompt and all generation buttons depend on it.
        var hasSession = !string.IsNullOrEmpty(session?.PackagePath);
        FakeBanner.Visibility = ToolExecutor.IsFakeGenerationActive() ? Visibility.Visible : Visibility.Collapsed;
        UnconfiguredLabel.Visibility = hasSession ? Visibility.Collapsed : Visibility.Visible;
        UnconfiguredLabel.Text = "Save the project before generating.";
        PromptBox.IsEnabled = GenerateImageBtn.IsEnabled = GenerateVideoBtn.IsEnabled = hasSession;
        EditImageBtn.Visibility = kind == "image" && mediaRef is not null ? Visibility.Visible : Visibility.Collapsed;
        EditImageBtn.IsEnabled = hasSession;
        UpscaleBtn.Visibility = canUpscale && mediaRef is not null ? Visibility.Visible : Visibility.Collapsed;
        UpscaleBtn.IsEnabled = hasSession;
        // state is null when there is no session or no manifest entry matches, which disables both
        // Cancel and Retry and blanks the status.
        var state = session?.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef);
        var genStatus = state?.GenerationStatus;
        // Cancel is enabled only for these three in-flight statuses; null or "failed:…" leaves it
        // disabled.
        CancelBtn.IsEnabled = genStatus is "preparing" or "generating" or "downloading";
        // Retry needs an ordinal, case-sensitive "failed:" prefix and a saved backend job id to
        // resume.
        RetryBtn.IsEnabled = genStatus?.StartsWith("failed:", StringComparison.Ordinal) == true &&
            state?.GenerationInput?.BackendJobId is not null;
        StatusLabel.Text = genStatus ?? "";
        // Each rebind hides any error left by an earlier ChangeJob.
        ErrorLabel.Visibility = Visibility.Collapsed;
    }

    void Open(GenerationKind kind, string? operation = null, string? source = null)
    {
        // A click from a stale binding is ignored.
        if (!ReferenceEquals(_session, AppSession.Current.Session)) return;
        GenerationPanelRequests.Open(new GenerationPanelRequest(
            kind, source, operation, PromptBox.Text));
    }

    void GenerateImage_Click(object sender, RoutedEventArgs e) => Open(GenerationKind.Image);
    void GenerateVideo_Click(object sender, RoutedEventArgs e) => Open(GenerationKind.Video);

    void EditImage_Click(object sender, RoutedEventArgs e) =>
        Open(GenerationKind.Image, "edit_image", _mediaRef);

    void Upscale_Click(object sender, RoutedEventArgs e) =>
        Open(GenerationKind.Upscale, source: _mediaRef);

    void Cancel_Click(object sender, RoutedEventArgs e) => ChangeJob(retry: false);
    void Retry_Click(object sender, RoutedEventArgs e) => ChangeJob(retry: true);

    void ChangeJob(bool retry)
    {
        if (_mediaRef is null || !ReferenceEquals(_session, AppSession.Current.Session)) return;
        try
        {
            var found = retry
                ? ToolExecutor.RetryGeneration(_mediaRef)
                : ToolExecutor.CancelInFlightGeneration(_mediaRef);
            // found is false when ToolExecutor has no matching job for this asset.
            StatusLabel.Text = found
                ? (retry ? "Resuming saved job…" : "Cancellation requested…")
                : "No pending job for this asset.";
            // Raised even when no job was found.
            MediaLibraryChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // Exceptions are shown here instead of escaping the click handler.
            ErrorLabel.Text = ex.Message;
            ErrorLabel.Visibility = Visibility.Visible;
        }
    }
}
