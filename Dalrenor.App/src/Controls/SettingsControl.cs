/*
 * Loads saved preferences into a settings panel with nine tabs, shows one tab at a time, and
 * writes every field back through SettingsPrefsMapper when Save is called. On Loaded, LoadFromDisk
 * fills the controls while _loading is set, the requested tab is shown, and the hosted model
 * catalog is fetched in the background. Until the catalog arrives, the default-model dropdown is
 * drawn from a fixed fallback id. The hosted default is kept as two strings, _hostedChoice and
 * _hostedEffort, where empty means follow the default. Menu clicks change those strings, and
 * RenderDefaultModel rebuilds the button, its flyout and the note from them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Dalrenor.Core.Agent;
using Dalrenor.Core.IO;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.Core.Ui;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Automation;
using Dalrenor.Core.Updates;
using Dalrenor.Environments;
using Dalrenor.Core.Account;
using Dalrenor.Media.Cache;
using Dalrenor.Media.Search;
using Dalrenor.Mcp;
using Dalrenor.Media.Compositing;
using Dalrenor.Media.Export;
namespace Dalrenor.App.Controls;

/// <summary>Settings shell: tabs, navigation, top-level helpers. Provider tabs live in SettingsControl.Tabs.cs.</summary>
public sealed partial class SettingsControl : UserControl
{
    /// <summary>
    /// Text put on the clipboard by the developer-tools buttons; the control only copies these
    /// commands and never runs them.
    /// </summary>
    private const string DevCertCommand =
        ".\\scripts\\new-dev-cert.ps1 -Password 'dev-only-pw' -Trust";
    private const string BuildMsixCommand =
        ".\\scripts\\build-msix.ps1 -Environment development -CertificatePath '.\\artifacts\\dev-cert\\dalrenor-dev.pfx' -CertificatePassword 'dev-only-pw' -Clean";

    /// <summary>
    /// Valid tab ids, matching the Tag of each tab button in the markup; ShowTab sends any id
    /// outside this list to account.
    /// </summary>
    private static readonly string[] KnownTabs =
        ["account", "mcp", "agent", "skills", "generation", "search", "export", "privacy", "updates"];

    /// <summary>
    /// Tab opened on each Loaded pass; a value set after loading takes effect only the next time
    /// the control loads.
    /// </summary>
    public string InitialTab { get; set; } = "account";
    private string _tab = "account";
    /// <summary>
    /// True from construction until the first load finishes; the update buttons ignore clicks while
    /// it is set, so a save cannot run on half-filled controls.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// Set by SetUpdateBusy for the whole check or install, so a second click cannot start a
    /// parallel run.
    /// </summary>
    private bool _updateBusy;
    /// <summary>
    /// These preferences are only carried through: loaded in LoadFromDisk and written back
    /// unchanged by ReadDraftFields, so a save keeps them as they were.
    /// </summary>
    private bool _telemetryEnabled;
    private bool _searchPreferOnnx = true;
    private string _searchOnnxModelPath = "";

    public SettingsControl()
    {
        InitializeComponent();
        // Each Loaded pass reloads from disk, so reopening the control discards unsaved edits. The
        // catalog load is not awaited; it redraws the model dropdown when it returns.
        Loaded += (_, _) =>
        {
            _loading = true;
            LoadFromDisk();
            ShowTab(InitialTab);
            _loading = false;
            _ = LoadHostedModelsAsync();
        };
    }

    /// <summary>Writes every tab's controls, not only the active one. The install-update button saves first, so a save limited to the open tab would silently drop edits made on the others.</summary>
    public void Save()
    {
        SettingsPrefsMapper.Save(ReadDraft());
    }

    /// <summary>
    /// Only the skills pane reports unsaved work; the other tabs' fields are written by Save and
    /// are not tracked.
    /// </summary>
    public bool HasUnsavedWork => SkillsPane.HasUnsavedWork;

    public void ShowUnsavedWarning()
    {
        // Switches tabs first so the warning appears on a visible pane.
        ShowTab("skills");
        SkillsPane.ShowUnsavedWarning();
    }

    private void LoadFromDisk()
    {
        // The mapper turns stored preferences into one flat draft, and every control below is
        // filled from it.
        var d = SettingsPrefsMapper.FromPreferences(UserPreferences.Load());
        // Both providers' fields are kept, so switching providers in the combo box never loses the
        // other provider's key.
        _ownKey = new OwnKeyFields(d.AgentBaseUrl, d.AgentApiKey, d.AgentModel,
            d.AgentOpenAiBaseUrl, d.AgentOpenAiApiKey, d.AgentOpenAiModel);
        _effort = d.AgentEffort;
        // _loadingProvider stops AgentProvider_SelectionChanged from capturing the not-yet-filled
        // boxes into _ownKey while the index changes; ShowProviderFields then fills them once. Any
        // provider value other than openai, in any letter case, selects Anthropic at index 0.
        _loadingProvider = true;
        AgentProviderBox.SelectedIndex = string.Equals(d.AgentProvider, "openai", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        _loadingProvider = false;
        ShowProviderFields();
        _hostedChoice = d.AgentNewChatModel;
        _hostedEffort = d.AgentNewChatEffort;
        RenderDefaultModel();
        GenerationBaseUrlBox.Text = d.GenerationBaseUrl;
        GenerationApiKeyBox.Password = d.GenerationApiKey;
        _telemetryEnabled = d.TelemetryEnabled;
        _searchPreferOnnx = d.PreferOnnx;
        _searchOnnxModelPath = d.OnnxModelPath;
        // The result of a previous clear is hidden, and the index size is measured again.
        SearchIndexStatusText.Visibility = Visibility.Collapsed;
        RefreshSearchIndex();        UpdateFeedUrlBox.Text = d.UpdateFeedUrl;
        // The feed URL field is offered only in development builds; other builds still save
        // whatever the box holds.
        UpdateFeedPanel.Visibility = HostedEndpoints.BuildEnvironment == DalrenorEnvironment.Development
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The sideload note appears only when the service installs packages itself; an empty
        // string collapses the text.
        var honesty = AppUpdateService.InstallsPackages
            ? UpdateChannelCopy.SideloadHonestyFor(HostedEndpoints.BuildEnvironment)
            : "";
        UpdateHonestyText.Text = honesty;
        UpdateHonestyText.Visibility = string.IsNullOrEmpty(honesty) ? Visibility.Collapsed : Visibility.Visible;
        if (HostedEndpoints.BuildEnvironment == DalrenorEnvironment.Development)
        {
            ToolTipService.SetToolTip(TabUpdates, "Update feed and checks. Empty uses this build's own feed");
        }
        PreferHardwareEncodeSwitch.IsOn = d.PreferHardwareEncode;
        PreferByokSwitch.IsOn = d.AgentPreferByok;
        var installed = AppUpdateService.InstalledVersion();
        // Text after the first plus sign is dropped from the label and kept in the tooltip, so X+Y
        // shows as X.
        CurrentVersionText.Text = "Installed version " + installed.Split('+')[0];
        ToolTipService.SetToolTip(CurrentVersionText, installed);

        // Preferences are loaded again for the resolve helpers. An OpenAI-compatible setup counts
        // only with both a key and a non-empty model, and an Anthropic setup counts with a
        // non-blank key.
        var up = UserPreferences.Load();
        bool agentOk = up.UsesOpenAiCompatibleChat
            ? OpenAiCompatibleAgentClient.FromPreferences(up).HasApiKey && up.ResolveOpenAiModel().Length > 0
            : !string.IsNullOrWhiteSpace(up.ResolveAgentApiKey());
        // Without a personal key, hosted chat is reported only when a gateway is configured and
        // the account is signed in.
        AgentStatusText.Text = !agentOk
            ? (HostedEndpoints.GatewayConfigured() && AccountSessionService.Current.IsSignedIn
                ? "Hosted chat is available while signed in."
                : "No chat model configured.")
            : "Chat model configured.";
        // There are three cases: configured, a key with no endpoint URL, or nothing usable.
        GenerationStatusText.Text = ToolExecutor.IsGenerationConfigured()
            ? "Generation endpoint configured."
            : ToolExecutor.IsGenerationEndpointMissing()
                ? "A generation API key is set, but no endpoint URL. Add the endpoint in Settings → Generation or DALRENOR_API_BASE_URL, or clear the key."
                : "Generation is unavailable until a BYOK endpoint URL or a signed-in hosted gateway is configured.";
        // Shows the service's last check result, if any, without starting a new check.
        ApplyUpdateResult(AppUpdateService.Current.LastResult);
        // Cache status starts empty on every load and is filled only by Clear cache.
        CacheStatusText.Text = "";
        CompositorStatusText.Text = CompositorFactory.DescribeSelection();
        CompositorActivityText.Text = CompositorDiagnostics.Summary;
        TransportStatusText.Text = ExportTransportDiagnostics.DescribeSelection();
        TransportActivityText.Text = ExportTransportDiagnostics.Summary;

        CopyStatus.Visibility = Visibility.Collapsed;
        // Developer tools are visible only in development builds.
        DeveloperToolsExpander.Visibility =
            HostedEndpoints.BuildEnvironment == DalrenorEnvironment.Development
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    /// <summary>The hosted model list from the catalog. An empty or failed load keeps the current list.</summary>
    private async Task LoadHostedModelsAsync()
    {
        var loaded = await AgentChatController.LoadCatalogModelsAsync();
        if (loaded is null || loaded.Count == 0) { return; }
        // RenderDefaultModel runs again only when a non-empty list was taken.
        _hostedModels = loaded;
        RenderDefaultModel();
    }

    private string HostedDefaultId()
    {
        // With no catalog, or when DefaultFor finds no default among the qualified models, the
        // fixed fallback id is used.
        if (_hostedModels is not { Count: > 0 } models) return "claude-haiku-5.5";
        return HostedModelNames.DefaultFor(models.Where(m => m.Qualified))?.Id ?? "claude-haiku-5.5";
    }

    /// <summary>The dropdown shows what an unchoosing session gets right now. A choice that no longer works is reported rather than silently replaced, so the user can pick again.</summary>
    private void RenderDefaultModel()
    {
        var fallback = HostedDefaultId();
        // State is judged against the whole catalog, but selected is looked up among qualified
        // models only, so choosing an unqualified model leaves selected null.
        var state = HostedModelNames.ChoiceState(_hostedModels, _hostedChoice);
        var selected = _hostedModels is { Count: > 0 }
            ? HostedModelNames.ForChoice(_hostedModels.Where(m => m.Qualified), _hostedChoice)
            : null;
        // Without a resolved model, the stored effort is shown, or high when none is stored; with
        // one, EffortFor derives it from the model and the stored effort.
        var effort = selected is null
            ? (_hostedEffort.Length > 0 ? _hostedEffort : "high")
            : HostedModelNames.EffortFor(selected, null, false, _hostedEffort);

        string label; string author;
        // An unavailable choice keeps its own name with a marker and no effort, so the user sees
        // which choice stopped working.
        if (state == HostedChoiceState.Unavailable)
        {
            label = HostedModelNames.LabelFor(_hostedChoice) + " (not available)";
            author = HostedModelNames.AuthorFor(_hostedChoice);
        }
        else
        {
            // An empty choice uses the default id for the name. For example, when choice and
            // effort are both empty and there is no catalog, the label is the fallback model's
            // name, then " · " and the high effort label, then the default mark.
            label = selected is not null ? HostedModelNames.Label(selected) : HostedModelNames.LabelFor(_hostedChoice.Length > 0 ? _hostedChoice : fallback);
            author = selected is not null ? HostedModelNames.AuthorFor(selected) : HostedModelNames.AuthorFor(_hostedChoice.Length > 0 ? _hostedChoice : fallback);
            label += " · " + AgentChatController.EffortLabel(effort);
            if (_hostedChoice.Length == 0 && _hostedEffort.Length == 0) label = HostedModelNames.WithDefaultMark(label);
        }
        AgentDefaultModelButton.Content = ProviderMarks.CreateLabelContent(label, author);
        AutomationProperties.SetHelpText(AgentDefaultModelButton, label);
        // The flyout is rebuilt on every render so its radio checks match the new choice.
        AgentDefaultModelButton.Flyout = BuildDefaultModelMenu(state, selected, effort, fallback);

        // Names the model that new projects actually get: the resolved one, or else the default
        // id.
        var defaultLabel = HostedModelNames.LabelFor(selected?.Id ?? fallback);
        AgentHostedModelNote.Text = state == HostedChoiceState.Unavailable
            ? HostedModelNames.LabelFor(_hostedChoice) + " is not available right now, so new projects use " + defaultLabel + "."
            : "Used for new projects. Existing projects keep their last model and effort.";
        AutomationProperties.SetName(AgentHostedModelNote, AgentHostedModelNote.Text);
    }

    /// <summary>The qualified models with their effort sub-menus, for the dropdown. Unqualified ones never surface.</summary>
    private MenuFlyout BuildDefaultModelMenu(HostedChoiceState state, HostedAgentProfile? selected, string effort, string defaultId)
    {
        var menu = new MenuFlyout();
        WindowPopout.AttachMenu(menu, AgentDefaultModelButton, PopoutSide.BelowStart, PopoutAlignment.MenuRightToLeft, 480);
        // An unavailable choice is listed first and disabled, so it can be seen but not picked.
        if (state == HostedChoiceState.Unavailable)
        {
            menu.Items.Add(NamedItem(new MenuFlyoutItem
            {
                Text = HostedModelNames.LabelFor(_hostedChoice) + " (not available)",
                Icon = ProviderMarks.CreateMenuIcon(HostedModelNames.AuthorFor(_hostedChoice)),
                IsEnabled = false,
                Style = DalrenorMenu.BrandItemStyle(),
            }));
            menu.Items.Add(new MenuFlyoutSeparator());
        }
        // Without a catalog, only plain items are offered, with no effort sub-menus. The default
        // item's empty pick clears both stored values, and the current choice is added only while
        // it is still available.
        if (_hostedModels is not { Count: > 0 })
        {
            var offlineItem = NamedItem(new MenuFlyoutItem
            {
                Text = HostedModelNames.WithDefaultMark(HostedModelNames.LabelFor(defaultId)),
                Icon = ProviderMarks.CreateMenuIcon(HostedModelNames.AuthorFor(defaultId)),
                Tag = new DefaultPick("", ""),
                Style = DalrenorMenu.BrandItemStyle(),
            });
            offlineItem.Click += DefaultModelPlain_Click;
            menu.Items.Add(offlineItem);
            if (_hostedChoice.Length > 0 && state == HostedChoiceState.Available)
            {
                var currentItem = NamedItem(new MenuFlyoutItem
                {
                    Text = HostedModelNames.LabelFor(_hostedChoice),
                    Icon = ProviderMarks.CreateMenuIcon(HostedModelNames.AuthorFor(_hostedChoice)),
                    Tag = new DefaultPick(_hostedChoice, _hostedEffort),
                    Style = DalrenorMenu.BrandItemStyle()
                });
                currentItem.Click += DefaultModelPlain_Click;
                menu.Items.Add(currentItem);
            }
            return menu;
        }
        var first = true;
        // Each author gets one heading, with separators between groups; each model becomes a
        // sub-menu of its efforts.
        foreach (var (author, group) in HostedModelNames.Grouped(_hostedModels.Where(m => m.Qualified)))
        {
            if (!first) menu.Items.Add(new MenuFlyoutSeparator());
            first = false;
            menu.Items.Add(DalrenorMenu.HeadingItem(author));
            foreach (var model in group)
            {
                // The default mark is placed by id against defaultId, so it follows the catalog
                // default rather than the user's choice.
                var label = string.Equals(model.Id, defaultId, StringComparison.Ordinal)
                    ? HostedModelNames.WithDefaultMark(HostedModelNames.Label(model))
                    : HostedModelNames.Label(model);
                var modelItem = new MenuFlyoutSubItem
                {
                    Text = label,
                    Icon = ProviderMarks.CreateMenuIcon(HostedModelNames.AuthorFor(model)),
                    Style = DalrenorMenu.BrandSubItemStyle()
                };
                AutomationProperties.SetName(modelItem, label);
                foreach (var level in model.Efforts)
                {
                    // All radio items share one group across every sub-menu, so at most one shows
                    // checked. An item is checked only for the resolved model at the shown effort,
                    // and never while the choice is unavailable.
                    var effortItem = new RadioMenuFlyoutItem
                    {
                        Text = AgentChatController.EffortLabel(level),
                        GroupName = "DefaultModelEffort",
                        IsChecked = state != HostedChoiceState.Unavailable && selected is not null
                            && string.Equals(selected.Id, model.Id, StringComparison.Ordinal)
                            && string.Equals(effort, level, StringComparison.OrdinalIgnoreCase),
                        Tag = new DefaultPick(model.Id, level),
                        Style = DalrenorMenu.RadioItemStyle(true)
                    };
                    AutomationProperties.SetName(effortItem, AgentChatController.EffortLabel(level));
                    effortItem.Click += DefaultModelEffort_Click;
                    modelItem.Items.Add(effortItem);
                }
                menu.Items.Add(modelItem);
            }
        }
        return menu;
    }

    /// <summary>Gives a flyout item its text as automation name.</summary>
    private static MenuFlyoutItem NamedItem(MenuFlyoutItem item)
    {
        AutomationProperties.SetName(item, item.Text);
        return item;
    }

    private void DefaultModelEffort_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks whose Tag is not a pick, and picks whose model is not in the loaded
        // catalog.
        if (sender is not FrameworkElement { Tag: DefaultPick pick }) return;
        var model = _hostedModels?.FirstOrDefault(m => m.Id == pick.ModelId);
        if (model is null) return;
        // Choosing the default model or its starting effort stores an empty string, so the setting
        // keeps following the default when the catalog changes. For example, picking the default
        // model at its starting effort stores two empty strings, and the label then gets the
        // default mark.
        _hostedChoice = string.Equals(pick.ModelId, HostedDefaultId(), StringComparison.Ordinal) ? "" : pick.ModelId;
        _hostedEffort = string.Equals(pick.Effort, HostedModelNames.StartingEffort(model), StringComparison.OrdinalIgnoreCase)
            ? ""
            : pick.Effort;
        // Rendering is queued rather than run here, so the flyout that raised this click is
        // replaced only after the handler returns.
        DispatcherQueue.TryEnqueue(RenderDefaultModel);
    }

    private void DefaultModelPlain_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: DefaultPick pick }) return;
        // Plain items store their pick as given; the default item's empty pick resets both values.
        _hostedChoice = pick.ModelId;
        _hostedEffort = pick.Effort;
        DispatcherQueue.TryEnqueue(RenderDefaultModel);
    }

    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string id }) ShowTab(id);
    }

    private void ShowTab(string id)
    {
        // An unknown or misspelled id opens account rather than leaving every pane collapsed.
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
        // Skills, search and privacy content is refreshed each time its tab is shown, not only at
        // load.
        if (_tab == "skills") SkillsPane.Refresh();
        StyleTab(TabGeneration, "generation");
        StyleTab(TabSearch, "search");
        if (_tab == "search") RefreshSearchIndex();
        StyleTab(TabExport, "export");
        StyleTab(TabPrivacy, "privacy");
        if (_tab == "privacy") EmailUpdatesSection.Refresh();
        StyleTab(TabUpdates, "updates");
    }

    private Visibility Vis(string id) => _tab == id ? Visibility.Visible : Visibility.Collapsed;

    private void StyleTab(Button button, string id)
    {
        var active = _tab == id;
        button.Foreground = active ? AppTheme.Accent.ReadableBrush : AppTheme.Text.SecondaryBrush;
        button.Background = active ? AppTheme.Accent.SelectedBrush : AppTheme.Background.SurfaceBrush;
    }

    private sealed record DefaultPick(string ModelId, string Effort);
}
