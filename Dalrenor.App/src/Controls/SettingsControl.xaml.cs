using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.Core.Account;
using Dalrenor.Core.Agent;
using Dalrenor.Core.IO;
using Dalrenor.Core.Ui;
using Dalrenor.Core.Updates;
using Dalrenor.Environments;
using Dalrenor.Mcp;
using Dalrenor.Media.Compositing;
using Dalrenor.Media.Export;
using Windows.ApplicationModel.DataTransfer;

namespace Dalrenor.App.Controls;

public sealed partial class SettingsControl : UserControl
{
    /// <summary>
    /// These ids must match the Tag values on the tab buttons and the ids checked in ShowTab. An id
    /// that is not listed falls back to "account".
    /// </summary>
    private static readonly string[] KnownTabs =
        { "account", "mcp", "agent", "skills", "generation", "search", "export", "privacy", "updates" };

    private const string DevCertCommand =
        ".\\scripts\\new-dev-cert.ps1 -Password 'dev-only-pw' -Trust";

    private const string BuildMsixCommand =
        ".\\scripts\\build-msix.ps1 -Environment development -CertificatePath " +
        "'.\\artifacts\\dev-cert\\dalrenor-dev.pfx' -CertificatePassword 'dev-only-pw' -Clean";

    private string _tab = "account";
    private bool _updateBusy;
    private bool _searchPreferOnnx = true;
    private string _searchOnnxModelPath = "";
    private bool _telemetryEnabled;
    private IReadOnlyList<HostedAgentProfile>? _hostedModels;
    private string _hostedChoice = "";
    private string _hostedEffort = "";

    private const string InstallUpdateLabel = "Install update";

    private const string InstallUpdateTip =
        "Downloads a remote package, or installs a local one, then asks Windows to install it. "
        + "Unsigned packages are refused.";

    private const string DownloadPageTip = "Opens dalrenor.io in your browser";

    public string InitialTab { get; set; } = "account";

    public SettingsControl()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Clicks on the update buttons are ignored while this is true, so a check or install
            // cannot start against fields that are still being filled from disk.
            _loading = true;
            // Fields are filled before the tab is shown, so the Search refresh in ShowTab measures
            // the index after the saved settings are in place.
            LoadFromDisk();
            ShowTab(InitialTab);
            _loading = false;
            // The catalogue loads without being awaited. The model button renders once from saved
            // values and again when models arrive, and a load that returns nothing leaves the
            // first render in place.
            _ = LoadHostedModelsAsync();
        };
    }

    /// <summary>
    /// This starts true, so update clicks that land before Loaded runs are ignored too.
    /// </summary>
    private bool _loading = true;

    public void Save() =>
        SettingsPrefsMapper.Save(ReadDraft());

    public bool HasUnsavedWork => SkillsPane.HasUnsavedWork;

    public void ShowUnsavedWarning()
    {
        ShowTab("skills");
        SkillsPane.ShowUnsavedWarning();
    }

    private void LoadFromDisk()
    {
        var draft = SettingsPrefsMapper.FromPreferences(UserPreferences.Load());
        AgentBaseUrlBox.Text  = draft.AgentBaseUrl;
        AgentApiKeyBox.Password = draft.AgentApiKey;
        AgentModelBox.Text    = draft.AgentModel;
        _hostedChoice         = draft.AgentNewChatModel;
        _hostedEffort         = draft.AgentNewChatEffort;
        RenderDefaultModel();
        GenerationBaseUrlBox.Text = draft.GenerationBaseUrl;
        GenerationApiKeyBox.Password = draft.GenerationApiKey;
        _telemetryEnabled     = draft.TelemetryEnabled;
        _searchPreferOnnx     = draft.PreferOnnx;
        _searchOnnxModelPath  = draft.OnnxModelPath;
        SearchIndexStatusText.Visibility = Visibility.Collapsed;
        RefreshSearchIndex();
        UpdateFeedUrlBox.Text = draft.UpdateFeedUrl;
        UpdateFeedPanel.Visibility = HostedEndpoints.BuildEnvironment == DalrenorEnvironment.Development
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Shown only when this build installs update packages itself.
        var honesty = AppUpdateService.InstallsPackages
            ? UpdateChannelCopy.SideloadHonestyFor(HostedEndpoints.BuildEnvironment) : "";
        UpdateHonestyText.Text = honesty;
        UpdateHonestyText.Visibility = string.IsNullOrEmpty(honesty) ? Visibility.Collapsed : Visibility.Visible;
        // The Updates tab tooltip is shown only in development builds.
        if (HostedEndpoints.BuildEnvironment == DalrenorEnvironment.Development)
            ToolTipService.SetToolTip(TabUpdates,
                "Update feed and checks. Empty uses this build's own feed");

        PreferHardwareEncodeSwitch.IsOn = draft.PreferHardwareEncode;
        PreferByokSwitch.IsOn = draft.AgentPreferByok;
        // The text shows the version without build metadata; the tooltip carries the full string.
        var version = AppUpdateService.InstalledVersion();
        // Drops everything from the first '+', so "1.4.2+abc" shows as "1.4.2". A version with no
        // '+' shows whole.
        CurrentVersionText.Text = "Installed version " + version.Split('+')[0];
        ToolTipService.SetToolTip(CurrentVersionText, version);
        // This reads the saved preferences, not the boxes, so a key typed but not yet saved does
        // not change the status line.
        AgentStatusText.Text = string.IsNullOrWhiteSpace(UserPreferences.Load().ResolveAgentApiKey())
            ? HostedEndpoints.GatewayConfigured() && AccountSessionService.Current.IsSignedIn
                ? "Hosted chat is available while signed in."
                : "No chat model configured."
            : "Chat model configured.";
        GenerationStatusText.Text = ToolExecutor.IsGenerationConfigured()
            ? "Generation endpoint configured."
            : ToolExecutor.IsGenerationEndpointMissing()
                ? "A generation API key is set, but no endpoint URL. Add the endpoint in Settings → " +
                  "Generation or DALRENOR_API_BASE_URL, or clear the key."
                : "Generation is unavailable until a BYOK endpoint URL or a signed-in hosted gateway is " +
                  "configured.";
        ApplyUpdateResult(AppUpdateService.Current.LastResult);
        CacheStatusText.Text = "";
        CompositorStatusText.Text = CompositorFactory.DescribeSelection();
        CompositorActivityText.Text = CompositorDiagnostics.Summary;
        TransportStatusText.Text = ExportTransportDiagnostics.DescribeSelection();
        TransportActivityText.Text = ExportTransportDiagnostics.Summary;
        CopyStatus.Visibility = Visibility.Collapsed;
        DeveloperToolsExpander.Visibility = HostedEndpoints.BuildEnvironment == DalrenorEnvironment.Development
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private async Task LoadHostedModelsAsync()
    {
        var models = await AgentChatController.LoadCatalogModelsAsync();
        // A null or empty answer keeps whatever catalogue was already held instead of wiping the
        // menu.
        if (models is null || models.Count == 0) return;
        _hostedModels = models;
        RenderDefaultModel();
    }

    /// <summary>The catalogue's default among qualified models, or the built-in default.</summary>
    private string HostedDefaultId()
    {
        var models = _hostedModels;
        // The built-in id is used both when no catalogue has arrived and when no qualified model
        // is the catalogue's default.
        if (models is null || models.Count == 0) return "claude-haiku-5.5";
        return HostedModelNames.DefaultFor(models.Where(m => m.Qualified))?.Id
            ?? "claude-haiku-5.5";
    }

    private void RenderDefaultModel()
    {
        var defaultId = HostedDefaultId();
        var state = HostedModelNames.ChoiceState(_hostedModels, _hostedChoice);
        // Only qualified models take part in matching the saved choice. Without a catalogue,
        // profile stays null.
        var qualified = _hostedModels is { Count: > 0 } models
            ? models.Where(m => m.Qualified).ToList() : null;
        // A choice the catalogue lost still shows by name and keeps the saved effort, so reopening
        // this settings block does not rewrite what will be saved later.
        var profile = qualified is null ? null : HostedModelNames.ForChoice(qualified, _hostedChoice);
        // With a matching profile, the effort comes from the catalogue's rules. Without one, the
        // saved effort is kept as written, or "high" when nothing is saved.
        var effort = profile is not null
            ? HostedModelNames.EffortFor(profile, null, false, _hostedEffort)
            : _hostedEffort.Length > 0 ? _hostedEffort : "high";
        string label;
        if (state == HostedChoiceState.NotAvailable)
        {
            label = HostedModelNames.LabelFor(_hostedChoice) + " (not available)";
        }
        else
        {
            label = (profile is not null ? HostedModelNames.Label(profile) : HostedModelNames.LabelFor(
                        _hostedChoice.Length > 0 ? _hostedChoice : defaultId))
                    + " · " + AgentChatController.EffortLabel(effort);
            // The default mark appears only when neither a model nor an effort is saved, meaning
            // the catalogue decides both.
            if (_hostedChoice.Length == 0 && _hostedEffort.Length == 0)
                label = HostedModelNames.WithDefaultMark(label);
        }
        AgentDefaultModelButton.Content = label;
        AutomationProperties.SetHelpText(AgentDefaultModelButton, label);
        AgentDefaultModelButton.Flyout = BuildDefaultModelMenu(state, profile, effort, defaultId);
        // When the choice is unavailable, profile is null, so the note names the catalogue
        // default.
        var defaultLabel = HostedModelNames.LabelFor(profile?.Id ?? defaultId);
        var note = state == HostedChoiceState.NotAvailable
            ? HostedModelNames.LabelFor(_hostedChoice) + " is not available right now, so new projects use "
                + defaultLabel + "."
            : "Used for new projects. Existing projects keep their last model and effort.";
        AgentHostedModelNote.Text = note;
        AutomationProperties.SetName(AgentHostedModelNote, note);
    }

    private MenuFlyout BuildDefaultModelMenu(
        HostedChoiceState state, HostedAgentProfile? selected, string? effort, string defaultId)
    {
        // The menu and its submenus open to the left of the button.
        var flyout = new MenuFlyout();
        WindowPopout.AttachMenu(flyout, AgentDefaultModelButton, PopoutSide.Bottom, PopoutAlignment.Right, 480);
        // An unavailable saved choice is listed first and disabled, so the user sees what was lost
        // without being able to pick it.
        if (state == HostedChoiceState.NotAvailable)
        {
            flyout.Items.Add(NamedItem(new MenuFlyoutItem
            {
                Text = HostedModelNames.LabelFor(_hostedChoice) + " (not available)",
                IsEnabled = false,
                Style = DalrenorMenu.ItemStyle(true)
            }));
            flyout.Items.Add(new MenuFlyoutSeparator());
        }

        // With no catalogue, effort submenus cannot be built. Only plain items are offered, and
        // they go through DefaultModelPlain_Click.
        if (_hostedModels is not { Count: > 0 } models)
        {
            var item = NamedItem(new MenuFlyoutItem
            {
                Text = HostedModelNames.WithDefaultMark(HostedModelNames.LabelFor(defaultId)),
                Tag = new DefaultPick("", ""),
                Style = DalrenorMenu.ItemStyle(true)
            });
            item.Click += DefaultModelPlain_Click;
            flyout.Items.Add(item);
            if (_hostedChoice.Length > 0 && state == HostedChoiceState.CatalogUnknown)
            {
                // The saved model is launchable again but the catalogue has not been read yet,
                // so it keeps its own entry until the answer arrives.
                var keep = NamedItem(new MenuFlyoutItem
                {
                    Text = HostedModelNames.LabelFor(_hostedChoice),
                    Tag = new DefaultPick(_hostedChoice, _hostedEffort),
                    Style = DalrenorMenu.ItemStyle(true)
                });
                keep.Click += DefaultModelPlain_Click;
                flyout.Items.Add(keep);
            }
            return flyout;
        }

        var qualified = models.Where(m => m.Qualified).ToList();
        var first = true;
        // One heading per company; each model is a submenu of its efforts.
        foreach (var (company, group) in HostedModelNames.Grouped(qualified))
        {
            if (!first) flyout.Items.Add(new MenuFlyoutSeparator());
            first = false;
            flyout.Items.Add(DalrenorMenu.HeadingItem(company));
            foreach (var profile in group)
            {
                // The default is MARKED, not just checked: it is the model a fresh account gets
                // before any choice is saved, and the rows on either side otherwise look alike.
                var itemLabel = string.Equals(profile.Id, defaultId, StringComparison.Ordinal)
                    ? HostedModelNames.WithDefaultMark(HostedModelNames.Label(profile))
                    : HostedModelNames.Label(profile);
                var sub = new MenuFlyoutSubItem { Text = itemLabel, Style = DalrenorMenu.SubItemStyle(true) };
                AutomationProperties.SetName(sub, itemLabel);
                foreach (var e in profile.Efforts)
                {
                    var effortItem = new RadioMenuFlyoutItem
                    {
                        Text = AgentChatController.EffortLabel(e),
                        GroupName = "DefaultModelEffort",
                        IsChecked = state != HostedChoiceState.NotAvailable
                            && selected is not null
                            && string.Equals(selected.Id, profile.Id, StringComparison.Ordinal)
                            && string.Equals(effort, e, StringComparison.OrdinalIgnoreCase),
                        Tag = new DefaultPick(profile.Id, e),
                        Style = DalrenorMenu.RadioItemStyle(true)
                    };
                    AutomationProperties.SetName(
                        effortItem, AgentChatController.EffortLabel(e));
                    effortItem.Click += DefaultModelEffort_Click;
                    sub.Items.Add(effortItem);
                }
                flyout.Items.Add(sub);
            }
        }
        return flyout;
    }

    private static MenuFlyoutItem NamedItem(MenuFlyoutItem item)
    {
        // Screen readers announce the item by its text.
        AutomationProperties.SetName(item, item.Text);
        return item;
    }

    private sealed record DefaultPick(string ModelId, string Effort);

    private void DefaultModelEffort_Click(object sender, RoutedEventArgs e)
    {
        // A pick whose model is not in the current catalogue is ignored, because its starting
        // effort cannot be known.
        if (sender is not FrameworkElement { Tag: DefaultPick pick }
            || _hostedModels?.FirstOrDefault(m => m.Id == pick.ModelId) is not { } profile) return;
        // The marked default, written exactly, clears the saved choice rather than pinning the
        // model down: a later catalogue decides what a fresh account gets, and its starting
        // effort wins when the catalogue moves the default.
        _hostedChoice = string.Equals(pick.ModelId, HostedDefaultId(), StringComparison.Ordinal)
            ? "" : pick.ModelId;
        // Picking the model's starting effort also saves an empty string, so the effort follows
        // the catalogue later.
        _hostedEffort = string.Equals(pick.Effort, HostedModelNames.StartingEffort(profile), StringComparison.OrdinalIgnoreCase)
            ? "" : pick.Effort;
        // The re-render is queued rather than run here, because it replaces the flyout whose item
        // raised this click.
        DispatcherQueue.TryEnqueue(RenderDefaultModel);
    }

    /// <summary>Used only while no model catalogue has arrived.</summary>
    private void DefaultModelPlain_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: DefaultPick pick }) return;
        // The pick is stored as given. The default item carries empty strings, which clear both
        // saved values.
        _hostedChoice = pick.ModelId;
        _hostedEffort = pick.Effort;
        DispatcherQueue.TryEnqueue(RenderDefaultModel);
    }

    /// <summary>
    /// Null text becomes "", so the mapper never receives null strings from the boxes.
    /// </summary>
    private SettingsDraft ReadDraft() =>
        new()
        {
            AgentBaseUrl        = AgentBaseUrlBox.Text ?? "",
            AgentApiKey         = AgentApiKeyBox.Password ?? "",
            AgentModel          = AgentModelBox.Text ?? "",
            AgentNewChatModel   = _hostedChoice,
            AgentNewChatEffort  = _hostedEffort,
            GenerationBaseUrl   = GenerationBaseUrlBox.Text ?? "",
            GenerationApiKey    = GenerationApiKeyBox.Password ?? "",
            TelemetryEnabled    = _telemetryEnabled,
            PreferOnnx          = _searchPreferOnnx,
            OnnxModelPath       = _searchOnnxModelPath,
            UpdateFeedUrl       = UpdateFeedUrlBox.Text ?? "",
            PreferHardwareEncode = PreferHardwareEncodeSwitch.IsOn,
            AgentPreferByok = PreferByokSwitch.IsOn
        };

    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string id })
            ShowTab(id);
    }

    private void ShowTab(string id)
    {
        // An unknown id, including a stale InitialTab, shows Account instead of hiding every pane.
        _tab = Array.IndexOf(KnownTabs, id) >= 0 ? id : "account";
        PaneAccount.Visibility = Vis("account");
        PaneMcp.Visibility = Vis("mcp");
        PaneAgent.Visibility = Vis("agent");
        PaneSkills.Visibility = Vis("skills");
        PaneGeneration.Visibility = Vis("generation");
        PaneSearch.Visibility = Vis("search");
        PaneExport.Visibility = Vis("export");
        PanePrivacy.Visibility = Vis("privacy");
        PaneUpdates.Visibility = Vis("updates");

        StyleTab(TabAccount, "account");
        StyleTab(TabMcp, "mcp");
        StyleTab(TabAgent, "agent");
        StyleTab(TabSkills, "skills");
        // Open on the live installed set every time, not on a copy read once at startup.
        if (_tab == "skills") SkillsPane.Refresh();
        StyleTab(TabGeneration, "generation");
        StyleTab(TabSearch, "search");
        if (_tab == "search") RefreshSearchIndex();
        StyleTab(TabExport, "export");
        StyleTab(TabPrivacy, "privacy");
        // The general Email & updates block lives under Privacy; refresh it when the tab opens.
        if (_tab == "privacy") EmailUpdatesSection.Refresh();
        StyleTab(TabUpdates, "updates");
    }

    private Visibility Vis(string id) => _tab == id ? Visibility.Visible : Visibility.Collapsed;

    private void StyleTab(Button button, string id)
    {
        var selected = _tab == id;
        button.Foreground = selected ? AppTheme.Accent.ReadableBrush : AppTheme.Text.SecondaryBrush;
        button.Background = selected ? AppTheme.Accent.SelectedBrush : AppTheme.Background.SurfaceBrush;
    }

    private async void CheckNow_Click(object sender, RoutedEventArgs e)
    {
        if (_loading || _updateBusy) return;
        // The check reads settings from disk, so unsaved edits to the feed URL would otherwise be
        // missed.
        Save(); // the updater reads the saved feed URL
        SetUpdateBusy(true, "Checking…");
        try
        {
            // A manual check always runs.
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
        // A website-distributed build cannot install silently: opening the download page is the
        // whole action.
        if (AppUpdateService.Delivery == UpdateDelivery.DownloadsRelease)
        {
            AppUpdateService.OpenDownloadPage();
            return;
        }
        Save(); // the feed URL and telemetry choice come from the saved draft
        // Determinate progress on the install card, starting at Checking.
        UpdateInstallProgressBar.Apply(UpdateInstallProgress.Checking());
        SetUpdateBusy(true, installing: true);
        try
        {
            // Progress<T> captures the UI context when it is created, so Apply runs on the UI
            // thread even when reports come from the download.
            var progress = new Progress<UpdateInstallProgress>(UpdateInstallProgressBar.Apply);
            var outcome = await AppUpdateService.Current.DownloadAndInstallAsync(null, progress);
            SetUpdateStatus(outcome.Message,
                            outcome.Installed ? AppTheme.Status.SuccessBrush : AppTheme.Status.ErrorBrush);
            // After a successful install the button is hidden so the same package is not installed
            // twice. A failed install leaves it available.
            if (outcome.Installed) InstallUpdateButton.Visibility = Visibility.Collapsed;
        }
        finally
        {
            // Busy is cleared in finally so a throwing check or install does not leave both
            // buttons disabled.
            SetUpdateBusy(false);
        }
    }

    /// <summary>Busy state for the Updates section. <paramref name="installing"/> swaps the
    /// generic indeterminate spinner for the determinate install bar inside the card.</summary>
    private void SetUpdateBusy(bool busy, string? status = null, bool installing = false)
    {
        _updateBusy = busy;
        CheckNowButton.IsEnabled = !busy;
        InstallUpdateButton.IsEnabled = !busy;
        // The ring and the in-card bar never show together. Install uses the bar, and every other
        // busy state uses the ring.
        var indeterminate = busy && !installing;
        UpdateProgress.IsActive = indeterminate;
        UpdateProgress.Visibility = indeterminate ? Visibility.Visible : Visibility.Collapsed;
        var inCard = busy && installing;
        UpdateInstallProgressBar.Visibility = inCard ? Visibility.Visible : Visibility.Collapsed;
        // The ring already says WORKING; it needs the verb beside it. The install bar names
        // its own steps, so a sentence there would only repeat them.
        UpdateStatusText.Visibility = inCard ? Visibility.Collapsed : Visibility.Visible;
        // A null status keeps the current text, which is how the install outcome message survives
        // SetUpdateBusy(false).
        if (status is not null) SetUpdateStatus(status, AppTheme.Text.SecondaryBrush);
    }

    private void SetUpdateStatus(string text, Brush foreground)
    {
        UpdateStatusText.Text = text;
        UpdateStatusText.Foreground = foreground;
        AutomationProperties.SetName(UpdateStatusText, text);
    }

    private void ApplyUpdateResult(UpdateCheckResult? result)
    {
        // Null means no check has run yet. The status stays blank when a feed is configured and
        // explains itself when none is.
        if (result is null)
        {
            SetUpdateStatus(
                string.IsNullOrWhiteSpace(UserPreferences.Load().ResolveUpdateFeedUrl())
                    ? "No hosted update channel configured."
                    : "",
                AppTheme.Text.TertiaryBrush);
            InstallUpdateButton.Visibility = Visibility.Collapsed;
            return;
        }

        var message = AppUpdateService.FormatStatus(result);
        // Any kind not listed here, including a found update or being up to date, is shown in the
        // success colour.
        SetUpdateStatus(message, result.Kind switch
        {
            UpdateCheckKind.Error => AppTheme.Status.ErrorBrush,
            UpdateCheckKind.Unconfigured => AppTheme.Text.TertiaryBrush,
            _ => AppTheme.Status.SuccessBrush
        });

        // A webpage build finds through this same check but can never install, so the button
        // that ran the check becomes the way to the download page instead of sitting dead.
        // Only a FOUND update offers either action; a failed or mismatched check promises
        // neither.
        var webpageDownload = UpdateOffer.ShowsDownload(result, AppUpdateService.Delivery);
        InstallUpdateButton.Content = webpageDownload ? "Open dalrenor.io" : InstallUpdateLabel;
        // The swap must carry through every consumer of the label, the same way every other
        // relabel here does, or the tooltip/AutomationProperties.Name stay frozen.
        var installName = webpageDownload ? "Open dalrenor.io" : InstallUpdateLabel;
        AutomationProperties.SetName(InstallUpdateButton, installName);
        ToolTipService.SetToolTip(InstallUpdateButton,
            webpageDownload ? DownloadPageTip : InstallUpdateTip);
        // The button shows only when the result offers either a download page or an install.
        // Otherwise it is hidden, whatever its label.
        InstallUpdateButton.Visibility = webpageDownload
            || UpdateOffer.ShowsInstall(result, AppUpdateService.Delivery)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        // Both caches, each through the containment check: only remembered disk files go, and
        // the folder only when it is left empty. A file that will not delete is counted and
        // reported.
        var media = Dalrenor.Media.Cache.DiskCache.ClearTree(
            Dalrenor.Media.Cache.MediaCachePaths.Default.Root);
        var visual = Dalrenor.Media.Cache.DiskCache.ClearTree(
            new Dalrenor.Media.Search.VisualSearchCache().RootDirectory);
        // Skipped files from both trees are added together, so one locked file in either tree
        // turns the status red.
        var result = Dalrenor.Media.Cache.CacheTreeClearResult.Combine(media, visual);
        CacheStatusText.Text = result.Describe();
        CacheStatusText.Foreground = result.FilesSkipped > 0
            ? AppTheme.Status.ErrorBrush
            : AppTheme.Text.SecondaryBrush;
    }

    private void RefreshSearchIndex()
    {
        // The index is measured again on each call. Zero bytes disables Clear, so the button is
        // never offered on an empty index.
        var bytes = new Dalrenor.Media.Search.VisualSearchCache().MeasureBytes();
        SearchIndexSizeText.Text = bytes > 0
            ? "Uses " + Dalrenor.Media.Search.VisualSearchCache.FormatSize(bytes) + " on this PC."
            : "Empty. It builds the first time you search in the Media panel.";
        AutomationProperties.SetName(SearchIndexSizeText, SearchIndexSizeText.Text);
        ClearSearchIndexButton.IsEnabled = bytes > 0;
    }

    private void ClearSearchIndex_Click(object sender, RoutedEventArgs e)
    {
        // The same containment check as the media cache: only remembered index files go, a file
        // a running search holds open is counted and reported (never fought), and the folder is
        // removed only when it is left empty. Nothing here touches any source media.
        var result = Dalrenor.Media.Cache.DiskCache.ClearTree(
            new Dalrenor.Media.Search.VisualSearchCache().RootDirectory);
        // Skipped files take priority over bytes freed. A partial clear reports the held files,
        // not the space it did free.
        var text = result.FilesSkipped switch
        {
            0 when result.BytesRemoved > 0 =>
                "Cleared " + Dalrenor.Media.Search.VisualSearchCache.FormatSize(result.BytesRemoved)
                + ". The index rebuilds the next time you search.",
            0 => "Cleared. The index rebuilds the next time you search.",
            1 => "1 file is in use and was left. Try again when no search is running.",
            var held => $"{held} files are in use and were left. Try again when no search is running."
        };
        SearchIndexStatusText.Text = text;
        SearchIndexStatusText.Foreground = result.FilesSkipped > 0
            ? AppTheme.Status.ErrorBrush
            : AppTheme.Text.SecondaryBrush;
        AutomationProperties.SetName(SearchIndexStatusText, text);
        SearchIndexStatusText.Visibility = Visibility.Visible;
        // The size is measured again after clearing, so the size line and the Clear button reflect
        // what is left.
        RefreshSearchIndex();
    }

    private void CopyDevCert_Click(object sender, RoutedEventArgs e) => Copy(DevCertCommand);

    private void CopyBuildMsix_Click(object sender, RoutedEventArgs e) => Copy(BuildMsixCommand);

    private void Copy(string text)
    {
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
        // The "Copied" text stays until the next load from disk hides it again.
        CopyStatus.Text = "Copied";
        CopyStatus.Visibility = Visibility.Visible;
    }
}
