using Dalrenor.App.Services;
using Dalrenor.Core.Project;
using Dalrenor.Core.Session;

namespace Dalrenor.App.ViewModels;

/// <summary>
/// The editor shell's state: which side panels are shown (set by the layout controller) and what the
/// chrome shows of the current project — name, path, saved state, status line, timeline tabs and the
/// media library's items. <see cref="RefreshFromSession"/> reads them again from
/// <see cref="AppSession.Current"/>.
/// </summary>
public sealed class EditorShellViewModel
{
    public bool MediaVisible { get; set; } = true;
    public bool InspectorVisible { get; set; } = true;
    public bool AgentVisible { get; set; }

    public string ProjectName { get; private set; } = "";
    public string? ProjectPath { get; private set; }
    public bool IsDirty { get; private set; }
    /// <summary>The project's name for the title bar and the window title.</summary>
    public string TitleBarLabel => ProjectName.Length == 0 ? "Dalrenor" : ProjectName;
    public string StatusText { get; private set; } = "No project open";
    public IReadOnlyList<TimelineTabItem> TimelineTabs { get; private set; } = [];
    /// <summary>Every media file of the project, whatever the Media tab's folder or filter.</summary>
    public IReadOnlyList<MediaEntryItem> MediaItems { get; private set; } = [];

    public void RefreshFromSession()
    {
        var session = AppSession.Current.Session;
        if (session is null)
        {
            ProjectName = "";
            ProjectPath = null;
            IsDirty = false;
            StatusText = "No project open";
            TimelineTabs = [];
            MediaItems = [];
            return;
        }

        ProjectPath = session.PackagePath;
        ProjectName = ProjectPath is null ? "" : ProjectConstants.ProjectName(ProjectPath);
        IsDirty = session.IsDirty;
        var active = session.ActiveTimeline;
        StatusText = $"{active.Name} · {active.Width} × {active.Height} · {active.Rate.Label} fps · {active.Tracks.Count} tracks";

        // The tab strip shows the project's open timelines; the last tab can't be closed.
        TimelineCommands.EnsureOpenTimelineIds(session);
        var pf = session.ProjectFile;
        var open = pf.OpenTimelineIds;
        TimelineTabs = open
            .Select(id => pf.Timelines.First(t => t.Id == id))
            .Select(t => new TimelineTabItem(t.Id, t.Name, t.Id == pf.ActiveTimelineId, showClose: open.Count > 1,
                details: $"{t.Width} × {t.Height} · {t.Rate.Label} fps · {t.Tracks.Count} tracks"))
            .ToList();
        MediaItems = MediaEntryItem.FromSession(session);
    }
}
