/*
 * Holds the agent provider fields, the draft written on save, and the update, cache and
 * search-index actions. The Anthropic and OpenAI-compatible providers share one set of boxes, and
 * _ownKey keeps both providers' values. CaptureProviderFields copies the boxes into the slot of
 * the provider they show, and ShowProviderFields refills them and rebuilds the effort list for the
 * selected provider. ReadDraft must capture before reading, because the boxes hold only the
 * visible provider. The update buttons save first, then run a check or an install through
 * AppUpdateService while SetUpdateBusy locks both buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Dalrenor.Core.Agent;
using Dalrenor.Core.IO;
using Dalrenor.Core.Updates;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.Media.Cache;
using Dalrenor.Media.Search;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Dispatching;

namespace Dalrenor.App.Controls;

public sealed partial class SettingsControl
{
    private const string InstallUpdateLabel = "Install update";
    private const string InstallUpdateTip = "Downloads a remote package, or installs a local one, then asks Windows to install it. Unsigned packages are refused.";
    private const string DownloadPageTip = "Opens dalrenor.example in your browser";

    /// <summary>
    /// Starting values used until LoadFromDisk replaces them; only the Anthropic slot has a URL and
    /// a model.
    /// </summary>
    private OwnKeyFields _ownKey = new("https://api.anthropic.com", "", "claude-sonnet-5", "", "", "");
    /// <summary>
    /// _effort is the stored personal effort, and _effortShown is the tag the effort box selected
    /// when it was last filled, which shows whether the user changed it.
    /// </summary>
    private string _effort = "";
    private string _effortShown = "";
    private string _hostedChoice = "";
    private string _hostedEffort = "";
    /// <summary>
    /// Null until the catalog loads, and stays null if the catalog never returns models.
    /// </summary>
    private IReadOnlyList<HostedAgentProfile>? _hostedModels;
    private bool _loadingProvider;
    /// <summary>
    /// Records which provider the boxes currently hold. SelectedItem already names the new provider
    /// when the selection change fires, so this field tells CaptureProviderFields which slot the
    /// boxes belong to.
    /// </summary>
    private bool _showingOpenAi;

    private bool OpenAiSelected => (AgentProviderBox.SelectedItem as ComboBoxItem)?.Tag as string == "openai";

    /// <summary>Stores the visible provider's fields in its own slot, so switching providers keeps both.</summary>
    private void CaptureProviderFields()
    {
        _ownKey = _showingOpenAi
            ? _ownKey with
            {
                OpenAiUrl = AgentBaseUrlBox.Text ?? "",
                OpenAiKey = AgentApiKeyBox.Password ?? "",
                OpenAiModel = AgentModelBox.Text ?? "",
            }
            : _ownKey with
            {
                AnthropicUrl = AgentBaseUrlBox.Text ?? "",
                AnthropicKey = AgentApiKeyBox.Password ?? "",
                AnthropicModel = AgentModelBox.Text ?? "",
            };
        // Effort is taken only when the user changed the box. On the OpenAI list a stored default
        // shows as the empty tag, so without this test an untouched box would overwrite default
        // with an empty string.
        if (AgentEffortBox.SelectedItem is ComboBoxItem { Tag: string effort } && effort != _effortShown)
        {
            _effort = effort;
        }
    }

    private void ShowProviderFields()
    {
        _showingOpenAi = OpenAiSelected;
        AgentBaseUrlBox.Text = _showingOpenAi ? _ownKey.OpenAiUrl : _ownKey.AnthropicUrl;
        AgentApiKeyBox.Password = _showingOpenAi ? _ownKey.OpenAiKey : _ownKey.AnthropicKey;
        AgentModelBox.Text = _showingOpenAi ? _ownKey.OpenAiModel : _ownKey.AnthropicModel;
        AgentBaseUrlBox.PlaceholderText = _showingOpenAi ? "https://api.openai.com/v1" : "https://api.anthropic.com";
        ToolTipService.SetToolTip(AgentBaseUrlBox, _showingOpenAi
            ? "The API root, such as https://api.openai.com/v1, https://openrouter.ai/api/v1 or http://localhost:1234/v1. DALRENOR_OPENAI_BASE_URL overlays this when set."
            : "Anthropic-compatible base URL. DALRENOR_ANTHROPIC_BASE_URL overlays this when set.");
        AgentModelLabel.Text = _showingOpenAi ? "Model (your OpenAI-compatible endpoint)" : "Model (your Anthropic key)";
        AgentModelBox.PlaceholderText = _showingOpenAi ? "Enter model ID, such as gpt-6.2-sol" : "Enter model ID";
        ToolTipService.SetToolTip(AgentModelBox, _showingOpenAi
            ? "DALRENOR_OPENAI_MODEL overlays this when set."
            : "DALRENOR_ANTHROPIC_MODEL overlays this when set.");
        ToolTipService.SetToolTip(AgentApiKeyBox, _showingOpenAi
            ? "DALRENOR_OPENAI_API_KEY overlays this when set. A server on this PC usually needs none."
            : "ANTHROPIC_API_KEY and DALRENOR_ANTHROPIC_API_KEY overlay this when set.");

        // The Anthropic list has an extra Model default entry tagged default, because its empty
        // tag means Automatic; the OpenAI list uses the empty tag for Model default.
        AgentEffortBox.Items.Clear();
        AgentEffortBox.Items.Add(new ComboBoxItem
        {
            Content = _showingOpenAi ? "Model default" : "Automatic (Low on the default model)",
            Tag = "",
        });
        if (!_showingOpenAi)
        {
            AgentEffortBox.Items.Add(new ComboBoxItem { Content = "Model default", Tag = "default" });
        }
        foreach (var level in _showingOpenAi ? AgentEffort.OpenAiLevels : AgentEffort.AnthropicLevels)
        {
            AgentEffortBox.Items.Add(new ComboBoxItem { Content = AgentChatController.EffortLabel(level), Tag = level });
        }
        // A stored default maps to the empty tag on the OpenAI list, and an effort not in the list
        // falls back to the first item. For example, _effort default with OpenAI selected shows
        // Model default and sets _effortShown to empty.
        var wanted = _showingOpenAi && _effort == "default" ? "" : _effort;
        AgentEffortBox.SelectedItem = AgentEffortBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == wanted)
            ?? AgentEffortBox.Items[0];
        _effortShown = (AgentEffortBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
    }

    private void AgentProvider_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns while LoadFromDisk sets the index, since it fills the boxes itself, and while
        // AgentBaseUrlBox is not assigned yet.
        if (_loadingProvider || AgentBaseUrlBox is null) return;
        // Captures before refilling, or the visible edits would be lost.
        CaptureProviderFields();
        ShowProviderFields();
    }

    private SettingsDraft ReadDraft()
    {
        CaptureProviderFields();
        return ReadDraftFields();
    }

    /// <summary>
    /// Reads _ownKey and the controls as they are; use ReadDraft unless the boxes were just
    /// captured.
    /// </summary>
    private SettingsDraft ReadDraftFields() => new()
    {
        AgentBaseUrl = _ownKey.AnthropicUrl,
        AgentApiKey = _ownKey.AnthropicKey,
        AgentModel = _ownKey.AnthropicModel,
        AgentProvider = OpenAiSelected ? "openai" : "anthropic",
        AgentOpenAiBaseUrl = _ownKey.OpenAiUrl,
        AgentOpenAiApiKey = _ownKey.OpenAiKey,
        AgentOpenAiModel = _ownKey.OpenAiModel,
        AgentEffort = _effort,
        AgentNewChatModel = _hostedChoice,
        AgentNewChatEffort = _hostedEffort,
        GenerationBaseUrl = GenerationBaseUrlBox.Text ?? "",
        GenerationApiKey = GenerationApiKeyBox.Password ?? "",
        TelemetryEnabled = _telemetryEnabled,
        PreferOnnx = _searchPreferOnnx,
        OnnxModelPath = _searchOnnxModelPath,
        UpdateFeedUrl = UpdateFeedUrlBox.Text ?? "",
        PreferHardwareEncode = PreferHardwareEncodeSwitch.IsOn,
        AgentPreferByok = PreferByokSwitch.IsOn,
    };

    private async void CheckNow_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored during load and while a check or install runs.
        if (_loading || _updateBusy) return;
        // Saves before checking, so edits on every tab, the feed URL among them, are on disk when
        // the check starts.
        Save();
        SetUpdateBusy(true, "Checking…", false);
        try
        {
            var result = await AppUpdateService.Current.CheckAsync(true);
            ApplyUpdateResult(result);
        }
        finally
        {
            SetUpdateBusy(false);
        }
    }

    private async void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_loading || _updateBusy) return;
        // When updates are delivered through a download page, the click only opens that page and
        // nothing is saved.
        if (AppUpdateService.Delivery == UpdateDelivery.DownloadPage)
        {
            AppUpdateService.OpenDownloadPage();
            return;
        }
        Save();
        // The bar is given its checking state before busy mode reveals it.
        UpdateInstallProgressBar.Apply(UpdateInstallProgress.Checking());
        SetUpdateBusy(true, null, true);
        try
        {
            // A Progress created here posts its reports to the UI thread, so the install task can
            // update the bar.
            var progress = new Progress<UpdateInstallProgress>(UpdateInstallProgressBar.Apply);
            var outcome = await AppUpdateService.Current.DownloadAndInstallAsync(null, progress);
            // After a successful install the button is hidden; on failure its visibility is left
            // as it was.
            SetUpdateStatus(outcome.Message, outcome.Installed ? AppTheme.Status.SuccessBrush : AppTheme.Status.ErrorBrush);
            if (outcome.Installed)
            {
                InstallUpdateButton.Visibility = Visibility.Collapsed;
            }
        }
        finally
        {
            SetUpdateBusy(false);
        }
    }

    private void SetUpdateBusy(bool busy, string? status = null, bool installing = false)
    {
        _updateBusy = busy;
        CheckNowButton.IsEnabled = !busy;
        InstallUpdateButton.IsEnabled = !busy;
        // A check shows the ring, while an install shows the bar and hides the status text until
        // busy ends.
        var checking = busy && !installing;
        UpdateProgress.IsActive = checking;
        UpdateProgress.Visibility = checking ? Visibility.Visible : Visibility.Collapsed;
        var showBar = busy && installing;
        UpdateInstallProgressBar.Visibility = showBar ? Visibility.Visible : Visibility.Collapsed;
        UpdateStatusText.Visibility = showBar ? Visibility.Collapsed : Visibility.Visible;
        // A null status leaves the current text in place.
        if (status is not null)
        {
            SetUpdateStatus(status, AppTheme.Text.SecondaryBrush);
        }
    }

    private void SetUpdateStatus(string text, Brush foreground)
    {
        UpdateStatusText.Text = text;
        UpdateStatusText.Foreground = foreground;
        AutomationProperties.SetName(UpdateStatusText, text);
    }

    private void ApplyUpdateResult(UpdateCheckResult? result)
    {
        // With no result yet, a message appears only when no feed URL resolves, the text is
        // otherwise blank, and the install button is hidden.
        if (result is null)
        {
            SetUpdateStatus(string.IsNullOrWhiteSpace(UserPreferences.Load().ResolveUpdateFeedUrl())
                ? "No hosted update channel configured."
                : "", AppTheme.Text.TertiaryBrush);
            InstallUpdateButton.Visibility = Visibility.Collapsed;
            return;
        }
        var status = AppUpdateService.FormatStatus(result);
        // Any other kind, such as up to date, is shown in the success colour.
        var brush = result.Kind switch
        {
            UpdateCheckKind.Failed => AppTheme.Status.ErrorBrush,
            UpdateCheckKind.UpdateAvailable => AppTheme.Accent.TimecodeBrush,
            UpdateCheckKind.NotConfigured => AppTheme.Text.TertiaryBrush,
            _ => AppTheme.Status.SuccessBrush,
        };
        SetUpdateStatus(status, brush);
        // One button serves both actions: it is relabelled to open the download page or left as
        // install, and it is shown when either action applies.
        var showDownload = UpdateOffer.ShowsDownload(result, AppUpdateService.Delivery);
        var label = showDownload ? "Open dalrenor.example" : InstallUpdateLabel;
        InstallUpdateButton.Content = label;
        AutomationProperties.SetName(InstallUpdateButton, label);
        ToolTipService.SetToolTip(InstallUpdateButton, showDownload ? DownloadPageTip : InstallUpdateTip);
        InstallUpdateButton.Visibility = showDownload || UpdateOffer.ShowsInstall(result, AppUpdateService.Delivery)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        // Clears both the media cache and the search cache; any file that could not be removed is
        // counted and turns the message red.
        var media = DiskCache.ClearTree(MediaCachePaths.Default.Root);
        var search = DiskCache.ClearTree(new VisualSearchCache().RootDirectory);
        var combined = CacheTreeClearResult.Combine(media, search);
        CacheStatusText.Text = combined.Describe();
        CacheStatusText.Foreground = combined.FilesSkipped > 0 ? AppTheme.Status.ErrorBrush : AppTheme.Text.SecondaryBrush;
    }

    private void RefreshSearchIndex()
    {
        var bytes = new VisualSearchCache().MeasureBytes();
        // Size is measured on disk each time, and zero disables the clear button.
        SearchIndexSizeText.Text = bytes > 0
            ? "Uses " + VisualSearchCache.FormatSize(bytes) + " on this PC."
            : "Empty. It builds the first time you search in the Media panel.";
        AutomationProperties.SetName(SearchIndexSizeText, SearchIndexSizeText.Text);
        ClearSearchIndexButton.IsEnabled = bytes > 0;
    }

    private void ClearSearchIndex_Click(object sender, RoutedEventArgs e)
    {
        var result = DiskCache.ClearTree(new VisualSearchCache().RootDirectory);
        var skipped = result.FilesSkipped;
        // For example, three files in use give "3 files are in use and were left", shown in the
        // error colour.
        var message = skipped switch
        {
            0 => result.BytesFreed > 0
                ? "Cleared " + VisualSearchCache.FormatSize(result.BytesFreed) + ". The index rebuilds the next time you search."
                : "Cleared. The index rebuilds the next time you search.",
            1 => "1 file is in use and was left. Try again when no search is running.",
            _ => $"{skipped} files are in use and were left. Try again when no search is running.",
        };
        SearchIndexStatusText.Text = message;
        SearchIndexStatusText.Foreground = skipped > 0 ? AppTheme.Status.ErrorBrush : AppTheme.Text.SecondaryBrush;
        AutomationProperties.SetName(SearchIndexStatusText, message);
        SearchIndexStatusText.Visibility = Visibility.Visible;
        // Measures again so the size line and the button reflect what was left.
        RefreshSearchIndex();
    }

    private void CopyDevCert_Click(object sender, RoutedEventArgs e) => Copy(DevCertCommand);

    private void CopyBuildMsix_Click(object sender, RoutedEventArgs e) => Copy(BuildMsixCommand);

    /// <summary>
    /// Puts the text on the system clipboard and shows Copied; LoadFromDisk hides that label again
    /// on the next load.
    /// </summary>
    private void Copy(string text)
    {
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
        CopyStatus.Text = "Copied";
        CopyStatus.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Immutable record; CaptureProviderFields replaces one provider's three values through a
    /// with-expression and keeps the other provider's values.
    /// </summary>
    private sealed record OwnKeyFields(
        string AnthropicUrl,
        string AnthropicKey,
        string AnthropicModel,
        string OpenAiUrl,
        string OpenAiKey,
        string OpenAiModel);
}
