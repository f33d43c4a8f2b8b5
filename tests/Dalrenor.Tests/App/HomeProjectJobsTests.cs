/*
 * Exercises the project library calls behind the home page's jobs and the editor's Save As and
 * Close, each against a temporary folder and a registry file named by an environment variable. The
 * constructor points DALRENOR_REGISTRY_PATH into the temp root, and Dispose restores the earlier
 * value and deletes the root, so every test starts with an empty registry. CreateProject is the
 * shared setup: it allocates a package path, creates its media folder, saves a new session there
 * and registers it, so each project it makes shows up in ProjectRegistry.Load. Tests then act
 * through ProjectPackageOperations, HomeProjectQuery or ProjectSession and check both the disk and
 * the registry.
 */
using Dalrenor.Core.Project;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Xunit;

namespace Dalrenor.Tests.App;

/// <summary>The home page's jobs, and the editor page's Save As and Close, end in these library calls (through the App's AppSession, which the tests can't
/// load): each test makes the call the way AppSession makes it, on a registry and projects folder of its own. The
/// registry path is process-wide, so these tests share the MCP tests' collection and never run beside them.</summary>
[Collection("ProjectHub")]
public sealed class HomeProjectJobsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp root and registry
    /// file.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("dalrenor-home-").FullName;
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the value from before
    /// the override, possibly null, for Dispose to put back.
    /// </summary>
    private readonly string? _registryBefore = Environment.GetEnvironmentVariable("DALRENOR_REGISTRY_PATH");

    public HomeProjectJobsTests() =>
        Environment.SetEnvironmentVariable("DALRENOR_REGISTRY_PATH", Path.Combine(_root, "project-registry.json"));

    public void Dispose()
    {
        // Setting the saved value back removes the variable again when it was null before the
        // test.
        Environment.SetEnvironmentVariable("DALRENOR_REGISTRY_PATH", _registryBefore);
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>AppSession.CreateNew: a session saved into a new package, then registered.</summary>
    private string CreateProject(string name, int width = 1920)
    {
        var path = ProjectConstants.AllocateUniquePackagePath(_root, name);
        // The media folder exists before the save, which lets the Save As test write a file into
        // it later.
        Directory.CreateDirectory(Path.Combine(path, "media"));
        ProjectSession.CreateNew("Timeline 1", 30, width, 1080).Save(path);
        ProjectRegistry.Register(path);
        return path;
    }

    [Fact]
    public void NewProjectIsListedAndOpensWithItsTimeline()
    {
        // A width other than the 1920 default, so reading 1280 back proves the reopened timeline
        // came from this package.
        var path = CreateProject("Trip", width: 1280);

        var entry = Assert.Single(ProjectRegistry.Load());
        Assert.Equal("Trip", entry.Name);
        // ResolveEntryPath turns the stored entry back into a package path; PackagePath equal to
        // path shows it resolves to the folder CreateProject returned.
        var session = ProjectSession.Open(ProjectRegistry.ResolveEntryPath(entry));
        Assert.Equal(1280, session.ActiveTimeline.Width);
        Assert.Equal(path, session.PackagePath);
    }

    [Fact]
    public void SearchKeepsMatchesAndNameSortOrdersThem()
    {
        CreateProject("beta trip");
        CreateProject("Alpha trip");
        CreateProject("Garden");

        // The query has surrounding spaces and upper case, yet both trip projects match and Garden
        // is dropped; the last two selectors return 0 and null for every entry.
        var shown = HomeProjectQuery.Apply(ProjectRegistry.Load(), " TRIP ", HomeProjectSort.Name,
            e => e.Name, e => e.Url, e => e.LastOpenedDate, _ => 0, _ => null);

        Assert.Equal(["Alpha trip", "beta trip"], shown.Select(e => e.Name));
    }

    [Fact]
    public void DuplicateCopiesThePackageBesideItAndListsTheCopy()
    {
        var path = CreateProject("Demo");

        // The copy is placed in the same root with " Copy" added to the name and is registered,
        // which makes two entries.
        var copy = ProjectPackageOperations.DuplicateProject(path);

        Assert.Equal(Path.Combine(_root, "Demo Copy.dalrenor"), copy);
        Assert.True(File.Exists(Path.Combine(copy, "project.json")));
        Assert.Equal(2, ProjectRegistry.Load().Count);
    }

    [Fact]
    public void RenameMovesTheFolderAndTheListEntryButRefusesTheOpenProject()
    {
        var path = CreateProject("Draft");

        // Renaming the package that activeSessionPath names is refused, and so is a name
        // containing a slash; the path still exists afterwards, as the rename that follows needs.
        Assert.Throws<InvalidOperationException>(() => ProjectPackageOperations.RenameProject(path, "Final", activeSessionPath: path));
        Assert.Throws<InvalidOperationException>(() => ProjectPackageOperations.RenameProject(path, "a/b"));
        var renamed = ProjectPackageOperations.RenameProject(path, "Final");

        // The old folder is gone, and the single entry carries the new name and resolves to the
        // returned path.
        Assert.False(Directory.Exists(path));
        Assert.Equal("Final", Assert.Single(ProjectRegistry.Load()).Name);
        Assert.Equal(renamed, ProjectRegistry.ResolveEntryPath(ProjectRegistry.Load()[0]));
    }

    [Fact]
    public void DeleteRecyclesTheFolderAndDropsTheEntryOnlyWhenAsked()
    {
        var first = CreateProject("First");
        var second = CreateProject("Second");
        var trash = Directory.CreateDirectory(Path.Combine(_root, "trash")).FullName;
        // Recycle moves each folder into trash under the same folder name, so the test can count
        // what was recycled.
        void Recycle(string dir) => Directory.Move(dir, Path.Combine(trash, Path.GetFileName(dir)));

        // Both deletes succeed, but only the first also drops its entry, so Second stays listed
        // even though its folder sits in trash.
        var fromList = ProjectPackageOperations.DeleteManyToRecycleBin([first], Recycle, removeFromRegistry: true);
        var keepEntry = ProjectPackageOperations.DeleteManyToRecycleBin([second], Recycle, removeFromRegistry: false);

        Assert.Single(fromList.Succeeded);
        Assert.Single(keepEntry.Succeeded);
        Assert.Equal("Second", Assert.Single(ProjectRegistry.Load()).Name);
        Assert.Equal(2, Directory.GetDirectories(trash).Length);
    }

    [Fact]
    public void DeleteFailsWhenTheFolderIsStillThereAndKeepsTheEntry()
    {
        var path = CreateProject("Stuck");

        // A recycle action that does nothing leaves the folder in place, which counts as a
        // failure, and the entry stays listed.
        var result = ProjectPackageOperations.DeleteManyToRecycleBin([path], _ => { });

        Assert.Empty(result.Succeeded);
        Assert.Single(result.Failures);
        Assert.Single(ProjectRegistry.Load());
    }

    [Fact]
    public void UnlistedProjectsAreFoundAndCanBeListedAgain()
    {
        CreateProject("Kept");
        var lost = CreateProject("Lost");
        // Only the registry entry goes; the Lost package stays on disk for discovery to find.
        ProjectRegistry.Remove(lost);

        // Discovery scans the root and leaves out packages already among the given entries, so
        // Kept is not returned.
        var found = ProjectPackageOperations.DiscoverUnmanagedProjects(_root, ProjectRegistry.Load());

        Assert.Equal("Lost", Assert.Single(found).Name);
        // RegisterMany returns how many paths it added: 1 for the one found.
        Assert.Equal(1, ProjectRegistry.RegisterMany(found.Select(f => f.Path)));
        Assert.Equal(2, ProjectRegistry.Load().Count);
    }

    [Fact]
    public void CleanUpDropsOnlyEntriesWhoseFoldersAreGone()
    {
        CreateProject("Here");
        var gone = CreateProject("Gone");
        // Deleting the folder but keeping its entry leaves one stale entry for RemoveMissing to
        // count and drop.
        Directory.Delete(gone, recursive: true);

        Assert.Equal(1, ProjectRegistry.RemoveMissing());
        Assert.Equal("Here", Assert.Single(ProjectRegistry.Load()).Name);
    }

    [Fact]
    public void SaveAsWritesANewPackageWithTheMediaAndListsIt()
    {
        var first = CreateProject("Cut");
        var session = ProjectSession.Open(first);
        // The media file is written after Open, so finding it in the copy shows Save takes the
        // media folder as it is on disk at save time.
        File.WriteAllBytes(Path.Combine(first, "media", "still.png"), [1, 2, 3]);
        // The marker is an unsaved change, so it should end up only in the copy.
        Assert.True(EditCommands.AddMarker(session, 12, "beat").Ok);

        // The name is already taken by first, so the allocated path differs from it.
        var copy = ProjectConstants.AllocateUniquePackagePath(_root, "Cut");
        session.Save(copy);
        ProjectRegistry.Register(copy);

        Assert.NotEqual(first, copy);
        // Saving to a path rebinds the session to the new package and clears the dirty flag.
        Assert.Equal(copy, session.PackagePath);
        Assert.False(session.IsDirty);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(copy, "media", "still.png")));
        Assert.Single(ProjectSession.Open(copy).ActiveTimeline.Markers);
        Assert.Empty(ProjectSession.Open(first).ActiveTimeline.Markers);
        Assert.Equal(2, ProjectRegistry.Load().Count);
    }

    [Fact]
    public void CloseSavesTheProjectAndTellsTheEditorItIsGone()
    {
        var path = CreateProject("Open");
        // ProjectHub is process-wide; the shared collection keeps other ProjectHub tests from
        // running at the same time.
        ProjectHub.ActiveSession = ProjectSession.Open(path);
        Assert.True(EditCommands.AddMarker(ProjectHub.ActiveSession!, 5).Ok);
        var changes = 0;
        EventHandler counted = (_, _) => changes++;
        ProjectHub.ActiveSessionChanged += counted;
        try
        {
            // The cast picks the Save overload taking a path; null saves into the session's own
            // package, as the final assert reads back.
            ProjectHub.ActiveSession!.Save((string?)null);
            ProjectHub.ActiveSession = null;
        }
        finally
        {
            // Unsubscribed in finally so the handler never stays on the shared hub after this
            // test, even if Save throws.
            ProjectHub.ActiveSessionChanged -= counted;
        }

        // Exactly one raise across the save and the clear.
        Assert.Equal(1, changes);
        Assert.Single(ProjectSession.Open(path).ActiveTimeline.Markers);
    }
}
