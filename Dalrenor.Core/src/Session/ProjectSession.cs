using System.Threading;
using Dalrenor.Core.Generation;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

/// <summary>
/// Call 0 marks a record with no agent call: editor edits always have it, and grouped undo and redo
/// stop after a single step when they see it.
/// </summary>
public readonly record struct EditRecordInfo(
    EditOrigin Origin,
    string? Action,
    long Call = 0);

/// <summary>
/// The single open project package. "Session" is the editor's word: <c>ProjectHub.ActiveSession</c> is
/// the one project being edited. The tool reaches it through <c>ProjectHub.ActiveSession</c> and the
/// UI through its own handle on this same session — one session, two doors — so edits from either side
/// land in the same model and the same undo stack.
///
/// Nothing here writes to disk until <see cref="Save"/>: edits mutate the in-memory model and mark it dirty.
/// </summary>
public sealed class ProjectSession
{
    /// <summary>Disk bytes from <see cref="ProjectPackage.Read"/>; passed to <see cref="ProjectPackage.Write"/> on <see cref="Save"/>.</summary>
    private byte[]? _rawManifestBytes;

    /// <summary>
    /// Changed only through Interlocked and read through Volatile, so Revision can be read from off
    /// the gate.
    /// </summary>
    private int _revision;

    // "Clean" is "as last saved, opened or created": an agent that edits and then calls save must
    // not leave the session looking dirty afterwards.
    private byte[]? _cleanProjectBytes;
    private byte[]? _cleanManifestBytes;
    /// <summary>
    /// Kept with the clean bytes because a session whose unreadable flag differs from the baseline
    /// is never clean, even when the bytes agree.
    /// </summary>
    private bool _cleanManifestUnreadable;
    private byte[]? _cleanRawManifestBytes;

    public string? PackagePath { get; private set; }
    public ProjectFile ProjectFile { get; private set; }
    public MediaManifest Manifest { get; private set; }

    /// <summary>
    /// Whether <see cref="Manifest"/> could not be read from the package. An unreadable manifest
    /// decodes to an empty one, so saving must not write that back out as though the project
    /// really did contain nothing.
    /// </summary>
    public bool ManifestUnreadable { get; private set; }

    public bool IsDirty { get; private set; }

    // Every mutation snapshots first, so any action undoes: whole-session snapshots make the idiom
    // mechanical — no inverse edit to write, none to get wrong.
    private readonly List<SessionSnapshot> _undoStack = new();
    private readonly List<SessionSnapshot> _redoStack = new();

    /// <summary>Snapshot depth; oldest entries are dropped beyond it.</summary>
    public int MaxStackDepth
    {
        get => _maxStackDepth;
        set { _maxStackDepth = value; PruneStacks(); }
    }
    private int _maxStackDepth = 100;

    /// <summary>
    /// Agent calls whose undo history was pruned away, so undoing them would silently undo only
    /// part of what they did. Kept as a set rather than forgotten so undo still refuses instead of
    /// landing in the middle of the change. Bounded to the stacks it describes.
    /// </summary>
    private readonly HashSet<long> _truncatedCalls = new();

    public bool CanUndo() => _undoStack.Count > 0;
    public bool CanRedo() => _redoStack.Count > 0;

    /// <summary>
    /// The description of what undo would reverse, for menu labels: the record
    /// <see cref="RecordBeforeEdit"/> stored with the most recent snapshot.
    /// </summary>
    public EditRecordInfo? PeekUndo() => _undoStack.Count > 0 ? _undoStack[^1].Info : null;

    public EditRecordInfo? PeekRedo() => _redoStack.Count > 0 ? _redoStack[^1].Info : null;

    /// <summary>
    /// Attributes <see cref="RecordBeforeEdit"/> calls to the agent for the scope's lifetime:
    /// scoped through <see cref="AsyncLocal{T}"/>, so it describes the work that opened it rather
    /// than leaking into concurrent editor activity. Nested scopes keep the outer action and call,
    /// so one tool invocation is one undo entry however many mutators it runs.
    /// </summary>
    public static IDisposable AgentEditScope(string action)
    {
        var previous = _ambientRecord.Value;
        // Nested agent scopes inherit the outer record, so they share one call number. An editor
        // record, or none, is replaced by a new call number.
        _ambientRecord.Value = previous is { Origin: EditOrigin.Agent }
            ? previous
            : new EditRecordInfo(EditOrigin.Agent, action, Interlocked.Increment(ref _nextAgentCall));
        // Dispose restores the previous value, so scopes must be disposed in reverse order of
        // opening.
        return new AmbientRestore(previous);
    }

    private static readonly AsyncLocal<EditRecordInfo?> _ambientRecord = new();
    private static long _nextAgentCall;

    /// <summary>
    /// With no scope open, edits are attributed to the editor with call 0.
    /// </summary>
    private static EditRecordInfo CurrentRecordInfo =>
        _ambientRecord.Value ?? new EditRecordInfo(EditOrigin.Editor, null);

    private sealed class AmbientRestore(EditRecordInfo? previous) : IDisposable
    {
        private int _disposed;

        /// <summary>
        /// Interlocked.Exchange makes disposal happen once even when two threads dispose together.
        /// </summary>
        public void Dispose()
        {
            // Restores the value observed at scope entry. A second call is a no-op rather than a
            // second restore.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                _ambientRecord.Value = previous;
        }
    }

    private sealed class SessionSnapshot
    {
        public byte[] ProjectFileBytes { get; }
        public byte[] ManifestBytes { get; }
        public bool ManifestUnreadable { get; }
        public byte[]? RawManifestBytes { get; }
        public EditRecordInfo Info { get; }

        public SessionSnapshot(
            ProjectFile projectFile,
            MediaManifest manifest,
            bool manifestUnreadable,
            byte[]? rawManifestBytes,
            EditRecordInfo info)
        {
            // The state is encoded to bytes right away, so later mutation of the live objects
            // cannot change a stored snapshot.
            ProjectFileBytes = projectFile.Encode();
            ManifestBytes = manifest.Encode();
            ManifestUnreadable = manifestUnreadable;
            RawManifestBytes = rawManifestBytes;
            Info = info;
        }
    }

    /// <summary>
    /// Drop the most recent snapshot and restore it without adding a redo entry. For abandoned
    /// edits, which snapshot first and then find nothing to do, but must not leave a no-op entry
    /// that a later Undo burns a keystroke on.
    /// </summary>
    public void RollbackLastRecord()
    {
        // Unlike Undo, this leaves the redo stack and the dirty flag as they were and pushes
        // nothing onto redo.
        if (_undoStack.Count > 0)
        {
            var wasManifest = Manifest;
            var liveViews = ProjectFile.ViewStates;
            var last = _undoStack[^1];
            _undoStack.RemoveAt(_undoStack.Count - 1);
            ProjectFile = ProjectFile.Decode(last.ProjectFileBytes);
            Manifest = MediaManifest.Decode(last.ManifestBytes);
            ManifestUnreadable = last.ManifestUnreadable;
            _rawManifestBytes = last.RawManifestBytes;
            // Retain is handed the outgoing manifest before it is dropped; every restore path
            // makes this call in the same order.
            GenerationEntryGuard.Retain(wasManifest, Manifest);
            // View states are read before the decode and applied after it, since the decoded file
            // carries the older viewport.
            KeepLiveViewStates(liveViews);
            RaiseChanged();
        }
    }

    /// <summary>
    /// Undo a call made through <see cref="AgentEditScope"/> works on the last thing the agent did,
    /// and it does it properly: a tool call issues several mutators, each with its own record, and
    /// undoing only a part of one would leave a half-done change — so this undoes every step that
    /// shares the top record's call number, to the state it started from. A record of another
    /// origin stops it, and so does a record of another call, so undo can never travel past what
    /// the editor did by hand. Returns what was undone, or null if the top record is not the
    /// agent's — which is the UI's hint to use the ordinary <see cref="Undo"/> instead.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The change made more steps than the undo history keeps, so some of its steps have been
    /// pruned away and undoing the rest would leave a half-done change.
    /// </exception>
    public EditRecordInfo? UndoAgentEdit()
    {
        ThrowIfEditorGestureOpen();
        if (PeekUndo() is not { Origin: EditOrigin.Agent } info) return null;
        // Checked before anything is undone, so a refusal leaves the history as it was.
        if (info.Call != 0 && _truncatedCalls.Contains(info.Call))
            throw new InvalidOperationException(
                $"The last change ({info.Action ?? "assistant edit"}) made more steps than Dalrenor's undo history keeps " +
                $"({_maxStackDepth}), so it cannot be undone as a whole. Nothing was undone.");
        EditRecordInfo? next;
        do
        {
            Undo();
            // The loop stops on a different call, a non-agent record, or an empty stack. With call
            // 0 it undoes exactly one step.
            if (info.Call == 0 || (next = PeekUndo()) is null) break;
        } while (next.Value.Origin == EditOrigin.Agent && next.Value.Call == info.Call);
        return info;
    }

    /// <summary>Redo's mirror of <see cref="UndoAgentEdit"/>: the whole agent change, or nothing.</summary>
    public EditRecordInfo? RedoAgentEdit()
    {
        ThrowIfEditorGestureOpen();
        // Redo has no truncation check: each undo step pushes one redo entry, and beyond the depth
        // the oldest redo entries are dropped.
        if (PeekRedo() is not { Origin: EditOrigin.Agent } info) return null;
        EditRecordInfo? next;
        do
        {
            Redo();
            if (info.Call == 0 || (next = PeekRedo()) is null) break;
        } while (next.Value.Origin == EditOrigin.Agent && next.Value.Call == info.Call);
        return info;
    }

    /// <summary>
    /// Whether the editor has an open edit gesture here — a drag in progress — begun via <see cref="GestureOpened"/>.
    /// An agent edit refuses while one is open.
    /// </summary>
    public bool EditorGestureOpen => Volatile.Read(ref _openGestures) > 0;
    private int _openGestures;

    /// <summary>Called by the editor when an edit gesture — a drag — begins on this session.</summary>
    internal void GestureOpened()
    {
        Interlocked.Increment(ref _openGestures);
    }

    internal void GestureClosed()
    {
        // A close with no matching open would drive the count below zero; it is clamped back to 0
        // so later gestures still count correctly.
        if (Interlocked.Decrement(ref _openGestures) < 0)
            Interlocked.Exchange(ref _openGestures, 0);
    }

    private void ThrowIfEditorGestureOpen()
    {
        if (EditorGestureOpen)
            throw new InvalidOperationException(EditorBusyMessage);
    }

    private const string EditorBusyMessage =
        "An editor action is in progress in Dalrenor. Try again when it finishes.";

    public MediaResolver Resolver { get; }

    /// <summary>
    /// The external media allowlist for this session — the state behind <c>allow_media</c>. It is
    /// born against the package's grants and persisted with the package when it is saved elsewhere.
    /// </summary>
    public ExternalMediaAccess ExternalMedia { get; }

    public ProjectSession(ProjectFile projectFile, MediaManifest? manifest = null, string? packagePath = null)
        : this(projectFile, manifest, packagePath, restrictExternalMedia: false)
    {
    }

    private ProjectSession(
        ProjectFile projectFile,
        MediaManifest? manifest,
        string? packagePath,
        bool restrictExternalMedia)
    {
        ProjectFile = projectFile;
        Manifest = manifest ?? new MediaManifest();
        PackagePath = packagePath;
        // Restricted for content that came from elsewhere: packages read off disk and templates.
        ExternalMedia = restrictExternalMedia
            ? ExternalMediaAccess.Restricted(() => PackagePath, ExternalMediaGrants.For(packagePath))
            : ExternalMediaAccess.Unrestricted(() => PackagePath);
        Resolver = new MediaResolver(() => Manifest, () => PackagePath, ExternalMedia);

        // Grant changes count as session changes: they move Revision and raise Changed without
        // marking the project dirty.
        ExternalMedia.StatesChanged += (_, _) => RaiseChanged();
    }

    /// <summary>Load an existing project package folder.</summary>
    public static ProjectSession Open(string packageDirectory)
    {
        var pkg = ProjectPackage.Read(packageDirectory);
        // A package with no manifest opens with an empty one; ManifestUnreadable records whether
        // reading failed.
        var manifest = pkg.Manifest ?? new MediaManifest();
        var session = new ProjectSession(pkg.ProjectFile, manifest, packageDirectory,
                restrictExternalMedia: true)
        {
            ManifestUnreadable = pkg.ManifestUnreadable,
        };
        session._rawManifestBytes = pkg.RawManifestBytes;
        // The clean baseline is taken after the raw manifest bytes are set, so the first dirty
        // check compares against the whole state that was opened.
        session.CaptureCleanSnapshot();
        return session;
    }

    /// <summary>
    /// A session over a <c>.dalrenor-template</c>'s content: the template becomes an ordinary open
    /// project, unsaved, with external media restricted.
    /// </summary>
    public static ProjectSession FromTemplate(ProjectFile projectFile, MediaManifest manifest)
    {
        var session = new ProjectSession(projectFile, manifest, null, restrictExternalMedia: true);
        session.CaptureCleanSnapshot();
        return session;
    }

    /// <summary>An empty new project with one timeline.</summary>
    public static ProjectSession CreateNew(string name = "Timeline 1", int fps = 30, int width = 1920, int height = 1080,
        FrameRate? frameRate = null, bool? dropFrame = null)
    {
        var tl = new Models.Timeline
        {
            Name = name,
            Rate = frameRate ?? new FrameRate(fps, 1),
            DropFrame = dropFrame,
            Width = width,
            Height = height,
            Tracks =
            [
                new Models.Track { Type = Models.ClipType.video },
                new Models.Track { Type = Models.ClipType.video },
                new Models.Track { Type = Models.ClipType.audio },
                new Models.Track { Type = Models.ClipType.audio },
            ],
        };
        var project = new ProjectFile
        {
            Timelines = [tl],
            ActiveTimelineId = tl.Id,
            OpenTimelineIds = [tl.Id],
        };
        var session = new ProjectSession(project);
        session.CaptureCleanSnapshot();
        return session;
    }

    /// <summary>The timeline being edited.</summary>
    public Models.Timeline ActiveTimeline
    {
        get
        {
            var id = ProjectFile.ActiveTimelineId;
            // Falls back to the first timeline when the active id is stale, and throws only when
            // the project has no timelines at all.
            return ProjectFile.Timelines.FirstOrDefault(t => t.Id == id) ?? ProjectFile.Timelines.FirstOrDefault() ?? throw new InvalidOperationException("No timelines");
        }
    }

    /// <summary>
    /// The session's change counter: bumps on every model change, the same moment
    /// <see cref="Changed"/> fires, including after a save.
    /// </summary>
    public int Revision => Volatile.Read(ref _revision);

    public event EventHandler? Changed;

    /// <summary>Approve external media files for this session; returns how many were newly added.</summary>
    public int AllowExternalMedia(IEnumerable<string> absolutePaths)
    {
        var added = ExternalMedia.Allow(absolutePaths);
        // Changed is raised even when no path was newly added.
        RaiseChanged();
        return added;
    }

    /// <summary>Mark that the model has changed.</summary>
    public void MarkDirty()
    {
        IsDirty = true;
        RaiseChanged();
    }

    /// <summary>Mark dirty without raising <see cref="Changed"/>.</summary>
    public void MarkDirtyWithinGesture() => IsDirty = true;

    private void RaiseChanged()
    {
        Interlocked.Increment(ref _revision);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Persist the package to disk. If <paramref name="packageDirectory"/> is null, saves in place.</summary>
    public void Save(string? packageDirectory = null)
    {
        // An explicit directory takes precedence over PackagePath; a session that was never saved
        // needs one.
        var dir = packageDirectory ?? PackagePath ?? throw new InvalidOperationException("No package path");
        // A manifest that could not be read is never written out as an empty one; its raw bytes
        // are passed along instead.
        ProjectPackage.Write(dir, ProjectFile, ManifestUnreadable ? null : Manifest, null,
            ManifestUnreadable, _rawManifestBytes, PackagePath, null);

        // A save somewhere new carries the allowlist to the new package.
        if (!ExternalMediaGrants.PathComparer.Equals(
                ExternalMediaGrants.PackageKey(dir) ?? dir,
                ExternalMediaGrants.PackageKey(PackagePath) ?? ""))
            ExternalMedia.PersistTo(dir);

        // Updated only after Write succeeds; a failed write leaves path, dirty flag and baseline
        // unchanged.
        PackagePath = dir;
        IsDirty = false;
        // Changed is raised once the new baseline is taken, so listeners see the saved state.
        CaptureCleanSnapshot();
        RaiseChanged();
    }

    /// <summary>
    /// Snapshot current project state before an edit mutates it, enabling undo/redo. Any
    /// edit that doesn't snapshot first won't appear in the history.
    /// </summary>
    public void RecordBeforeEdit()
    {
        // An edit made on top of undone state abandons the redo future, as in every editor.
        if (CurrentRecordInfo is { Origin: EditOrigin.Agent })
            ThrowIfEditorGestureOpen();

        // Clearing happens before the push, so a new edit always discards every redo entry.
        _redoStack.Clear();
        var snapshot = new SessionSnapshot(ProjectFile, Manifest, ManifestUnreadable,
            _rawManifestBytes, CurrentRecordInfo);
        _undoStack.Add(snapshot);
        PruneStacks();
    }

    /// <summary>Undo the most recent recorded edit, if there is one.</summary>
    public void Undo()
    {
        if (!CanUndo()) return;
        var wasManifest = Manifest;
        var liveViews = ProjectFile.ViewStates;
        // The redo entry takes the info of the record being undone, so redo shows the same label
        // and call number.
        var redone = new SessionSnapshot(ProjectFile, Manifest, ManifestUnreadable, _rawManifestBytes,
            _undoStack[^1].Info);
        _redoStack.Add(redone);
        var restored = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);
        ProjectFile = ProjectFile.Decode(restored.ProjectFileBytes);
        Manifest = MediaManifest.Decode(restored.ManifestBytes);
        ManifestUnreadable = restored.ManifestUnreadable;
        _rawManifestBytes = restored.RawManifestBytes;
        GenerationEntryGuard.Retain(wasManifest, Manifest);
        PruneStacks();
        // Dirty comes from a byte comparison, so undoing back to the saved state clears it.
        RefreshDirtyFromCleanSnapshot();
        KeepLiveViewStates(liveViews);
        RaiseChanged();
    }

    /// <summary>Re-apply the most recent undone edit, if there is one.</summary>
    public void Redo()
    {
        if (!CanRedo()) return;
        var wasManifest = Manifest;
        var liveViews = ProjectFile.ViewStates;
        var undone = new SessionSnapshot(ProjectFile, Manifest, ManifestUnreadable, _rawManifestBytes,
            _redoStack[^1].Info);
        _undoStack.Add(undone);
        var restored = _redoStack[^1];
        _redoStack.RemoveAt(_redoStack.Count - 1);
        ProjectFile = ProjectFile.Decode(restored.ProjectFileBytes);
        Manifest = MediaManifest.Decode(restored.ManifestBytes);
        ManifestUnreadable = restored.ManifestUnreadable;
        _rawManifestBytes = restored.RawManifestBytes;
        GenerationEntryGuard.Retain(wasManifest, Manifest);
        PruneStacks();
        RefreshDirtyFromCleanSnapshot();
        KeepLiveViewStates(liveViews);
        RaiseChanged();
    }

    /// <summary>
    /// Keep editor-only UI state (viewport offset, zoom) across undo and redo: restoring a clip
    /// must not snap the view back to where it was snapshotted. The live states win for every
    /// timeline that exists after the restore; live states of timelines that no longer exist
    /// are not carried over.
    /// </summary>
    private void KeepLiveViewStates(Dictionary<string, TimelineViewState>? live)
    {
        if (live is null || live.Count == 0) return;
        // Timeline ids are compared ordinally; view states of timelines the restore removed are
        // dropped.
        var hydrated = ProjectFile.Timelines.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var (id, state) in live)
            if (hydrated.Contains(id)) (ProjectFile.ViewStates ??= new())[id] = state;
    }

    /// <summary>
    /// The save baseline: the encoded bytes of the state as last saved, opened or created. Byte
    /// comparison against it decides dirty after undo and redo.
    /// </summary>
    private void CaptureCleanSnapshot()
    {
        _cleanProjectBytes = ProjectFile.Encode();
        _cleanManifestBytes = Manifest.Encode();
        _cleanManifestUnreadable = ManifestUnreadable;
        _cleanRawManifestBytes = _rawManifestBytes;
    }

    private void RefreshDirtyFromCleanSnapshot()
    {
        IsDirty = !MatchesCleanSnapshot();
    }

    private bool MatchesCleanSnapshot()
    {
        // No baseline means the session is always dirty after an undo or redo.
        if (_cleanProjectBytes is null)
            return false;
        if (ManifestUnreadable != _cleanManifestUnreadable)
            return false;
        if (!ProjectFile.Encode().AsSpan().SequenceEqual(_cleanProjectBytes))
            return false;
        // When the manifest is unreadable only the raw bytes count; a null raw array compares
        // equal to an empty one.
        if (ManifestUnreadable)
        {
            var currentRaw = _rawManifestBytes ?? Array.Empty<byte>();
            var cleanRaw = _cleanRawManifestBytes ?? Array.Empty<byte>();
            return currentRaw.AsSpan().SequenceEqual(cleanRaw);
        }
        return Manifest.Encode().AsSpan().SequenceEqual(_cleanManifestBytes);
    }

    private void PruneStacks()
    {
        // Oldest first, so a change that outgrows the history costs its own tail rather than
        // nibbling at the edits it built on.
        while (_undoStack.Count > _maxStackDepth)
        {
            var call = _undoStack[0].Info.Call;
            _undoStack.RemoveAt(0);
            // If the next entry belongs to the same call, that call has lost a step and can no
            // longer be undone as a whole.
            if (call != 0 && _undoStack.Count > 0 && _undoStack[0].Info.Call == call)
                _truncatedCalls.Add(call);
        }
        // Drop markers whose call has left the undo stack, so the set stays bounded by what the
        // stack can still describe.
        if (_truncatedCalls.Count > 0)
            _truncatedCalls.RemoveWhere(call => !_undoStack.Any(s => s.Info.Call == call));
        // The redo stack is bounded by the same depth.
        while (_redoStack.Count > _maxStackDepth) _redoStack.RemoveAt(0);
    }
}
