using System.IO;
using System.Linq;
using System.Threading;
using Dalrenor.Core.Project;

namespace Dalrenor.Core.Session;

/// <summary>
/// The active project session and the one queue that all operations against it pass through.
///
/// Serialization is two-level. <see cref="IProjectSessionDispatcher"/> is a queue of UI-thread
/// continuations: each posted continuation runs to completion before the next starts, which is how
/// tool calls and UI-thread mutations reach the session one at a time. Code that does not marshal
/// takes the same lock in-proc through <see cref="RunUnderGate"/>. The dispatcher itself is
/// optional — no dispatcher, or already being on its thread, means direct invocation under the lock.
/// </summary>
public static class ProjectHub
{
    private static readonly object ExecutionGate = new();
    private static IProjectSessionDispatcher? _dispatcher;
    private static ProjectSession? _activeSession;

    public static event EventHandler? ActiveSessionChanged;

    /// <summary>The session the tool reads and writes. The UI sets this; pass it to the tool as getSession.</summary>
    public static ProjectSession? ActiveSession
    {
        get { lock (ExecutionGate) return _activeSession; }
        set
        {
            bool changed;
            lock (ExecutionGate)
            {
                // Reference comparison only: assigning the same session again raises no event,
                // while a different instance whose content is equal does.
                changed = !ReferenceEquals(_activeSession, value);
                _activeSession = value;
            }
            // The event is raised after the lock is released, so a handler that reads
            // ActiveSession or calls RunUnderGate does not run while the gate is held.
            if (changed)
                ActiveSessionChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    public static void ConfigureDispatcher(IProjectSessionDispatcher? dispatcher)
    {
        lock (ExecutionGate)
            _dispatcher = dispatcher;
    }

    /// <summary>Run <paramref name="operation"/> behind the project queue and return its value.</summary>
    public static T RunSerialized<T>(Func<T> operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        IProjectSessionDispatcher? dispatcher;
        // Only the dispatcher reference is read under the lock; the operation is never invoked
        // while the gate is held on the calling thread, so a blocking Invoke cannot wait on a lock
        // this thread already owns.
        lock (ExecutionGate)
            dispatcher = _dispatcher;

        // On the dispatcher's own thread, or with no dispatcher configured, marshaling is skipped
        // and the operation runs directly under the gate.
        if (dispatcher != null && !dispatcher.HasThreadAccess)
        {
            var context = ExecutionContext.Capture();
            // Ambient flags (edit origin / record) travel with the job between
            // threads; otherwise an agent edit dispatched to the UI thread
            // would be recorded as an editor edit.
            if (context != null)
                return dispatcher.Invoke(() => RunInContext(context, operation));
            // Capture returns null only when flow has been suppressed; the job then runs under the
            // gate with whatever context the dispatcher thread has.
            return dispatcher.Invoke(() => RunUnderGate(operation));
        }

        return RunUnderGate(operation);
    }

    /// <summary>
    /// ExecutionContext.Run takes no return value, so the result is carried out through a captured
    /// local.
    /// </summary>
    private static T RunInContext<T>(System.Threading.ExecutionContext context, Func<T> operation)
    {
        T result = default!;
        System.Threading.ExecutionContext.Run(context, _ => result = RunUnderGate(operation), null);
        return result;
    }

    /// <summary>Run <paramref name="operation"/> behind the same project queue used by session mutations.</summary>
    public static void RunSerialized(Action operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // The action is wrapped as a Func so that both overloads follow the same dispatcher path.
        RunSerialized(() => { operation(); return true; });
    }

    /// <summary>
    /// Run <paramref name="operation"/> behind the in-process project lock and return its value.
    ///
    /// This is the entry point for code that must not marshal through the dispatcher.
    /// <see cref="RunSerialized"/> takes the queue and reaches the session only through here.
    /// </summary>
    public static T RunUnderGate<T>(Func<T> operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // The gate is a Monitor and is re-entrant, so an operation that calls RunUnderGate again
        // on the same thread does not deadlock.
        lock (ExecutionGate)
            return operation();
    }

    /// <summary>
    /// Absolute form of a path given for the editor: expand a leading ~ to the user profile, then
    /// root a relative path at the current directory.
    /// </summary>
    public static string ResolvePath(string path)
    {
        // Null or empty input comes back as it was rather than resolving to the current directory.
        if (string.IsNullOrEmpty(path)) return path;
        // Only the first character is checked, so "~x" also expands; "~/a" becomes the profile
        // folder plus "a" once the leading separators are trimmed.
        if (path.StartsWith("~"))
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                path[1..].TrimStart('/', '\\'));
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Resolve a reference to a project's url. Precedence: path, then id, then name.
    ///
    /// An id is unambiguous; the name is friendly. A name that matches one project resolves. A name
    /// that matches several is refused and says how to be specific, because guessing the wrong
    /// project writes into the wrong project. A name that matches none is refused with the names
    /// there are, most recently opened first.
    /// </summary>
    public static string ResolveProjectUrl(string? name, string? id, string? path)
    {
        // A path wins even when an id or name is also given, and it is never checked against the
        // registry.
        if (!string.IsNullOrEmpty(path)) return ResolvePath(path);

        var registry = ProjectRegistry.Load();
        if (!string.IsNullOrEmpty(id))
        {
            // An id that does not parse becomes Guid.Empty, so it fails the lookup with the same
            // "no project" message unless an entry has an empty id.
            var parsedId = Guid.TryParse(id, out var parsed) ? parsed : Guid.Empty;
            var entry = registry.FirstOrDefault(e => e.Id == parsedId)
                        ?? throw new InvalidOperationException($"No project with id {id}. Call get_projects for valid ids.");
            // Registry urls may be file: URIs or plain paths; only file: URIs are turned into
            // local paths.
            return entry.Url.StartsWith("file:") ? new Uri(entry.Url).LocalPath : entry.Url;
        }
        if (!string.IsNullOrEmpty(name))
        {
            // Names compare without regard to case, so "Demo" and "demo" count as the same name
            // and both land in matches.
            var matches = registry.Where(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 1)
            {
                var entry = matches[0];
                return entry.Url.StartsWith("file:") ? new Uri(entry.Url).LocalPath : entry.Url;
            }
            if (matches.Count == 0)
            {
                // The error lists at most 15 names, most recently opened first; get_projects gives
                // the rest.
                var known = string.Join(", ", registry.OrderByDescending(e => e.LastOpenedDate).Take(15).Select(e => $"'{e.Name}'"));
                throw new InvalidOperationException($"No project named '{name}'. Known projects: {known}. Call get_projects for the full list.");
            }
            // Several matches are listed by path, since their names are identical and cannot tell
            // them apart.
            var choices = string.Join(", ", matches.Select(e => e.Url.StartsWith("file:") ? new Uri(e.Url).LocalPath : e.Url));
            throw new InvalidOperationException($"{matches.Count} projects are named '{name}'. Pick one by path: {choices}");
        }
        throw new InvalidOperationException("Need a name, an id (from get_projects), or a path.");
    }
}
