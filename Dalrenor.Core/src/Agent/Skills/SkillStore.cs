using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Core.Project;

namespace Dalrenor.Core.Agent.Skills;

/// <summary>
/// The skills that are on this computer, the ones under `Dalrenor.Core.IO.UserDataRoots.HomeRoot/skills`
/// and the ones that ship in the app folder, kept in sync by the Settings screen and read by the
/// agent's `skill` tool.
///
/// <para>
/// A skill that ships with the app is on unless the user turns it off. A user skill is on once it
/// is saved or imported here; one added or edited outside the app stays off until the user approves
/// it. Approval is the SHA-256 of SKILL.md's bytes, so editing the file in any editor turns it off
/// until the change is looked at.
/// </para>
/// </summary>
public sealed class SkillStore
{
    /// <summary>How long a fresh scan is reused. Roaming folders show up within a second either way.</summary>
    public const int RescanMilliseconds = 1000;
    private const int MaxFolders = 1000;
    private const int MaxListedFiles = 10_000;

    /// <summary>
    /// The cached scan, reused by Current only while _snapshotVersion still equals _version and it
    /// is under RescanMilliseconds old.
    /// </summary>
    private SkillSnapshot? _snapshot;
    private long _scannedAt;
    /// <summary>
    /// Every change made through this store bumps this, so the next Current rescans even inside the
    /// one-second reuse window.
    /// </summary>
    private int _version;
    private readonly object _gate = new();
    /// <summary>
    /// True when the last LoadState could not read an existing state file, so SaveState does not
    /// write an empty state over it.
    /// </summary>
    private bool _stateUnread;
    /// <summary>
    /// Starts at -1 so the first Current always scans, even though _version starts at 0.
    /// </summary>
    private int _snapshotVersion = -1;

    /// <param name="userRoot">The skills folder the user owns. Created on first save.</param>
    /// <param name="builtInRoot">The skills that ship with the app. Null in tests and headless runs
    /// that ship none.</param>
    /// <param name="statePath">Where approvals, the off list and origins live. Beside the skills
    /// folder, never inside it, so sharing a skill folder never shares approvals.</param>
    public SkillStore(string userRoot, string? builtInRoot = null, string? statePath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userRoot);
        UserRoot = Path.GetFullPath(userRoot);
        BuiltInRoot = string.IsNullOrWhiteSpace(builtInRoot) ? null : Path.GetFullPath(builtInRoot);
        // With no statePath the state file sits beside the skills folder: a root of /home/u/skills
        // gives /home/u/skills.json. Trimming a trailing separator first keeps a root of
        // /home/u/skills/ from putting the file inside the skills folder.
        StatePath = Path.GetFullPath(statePath ??
            Path.Combine(Path.GetDirectoryName(UserRoot.TrimEnd(Path.DirectorySeparatorChar)) ?? UserRoot, "skills.json"));
    }

    public static string DefaultUserRoot => Path.Combine(UserDataRoots.HomeRoot, "skills");
    public static string DefaultBuiltInRoot => Path.Combine(AppContext.BaseDirectory, "skills");

    public static SkillStore ForUser() => new(DefaultUserRoot, DefaultBuiltInRoot);

    public string UserRoot { get; }
    public string? BuiltInRoot { get; }
    public string StatePath { get; }
    /// <summary>Folder lookup order: the user's own folder wins over a skill that ships with the app.</summary>
    public IReadOnlyList<string> Roots => BuiltInRoot is { } b ? [UserRoot, b] : [UserRoot];

    // ------------------------------------------------------------------
    // Reading
    // ------------------------------------------------------------------

    /// <summary>The folders as they are right now, a user skill beside a built-in skill of the same
    /// name, and every file change the scan can see happening inside the gate.</summary>
    public SkillSnapshot Scan()
    {
        lock (_gate) return ScanLocked();
    }

    /// <summary>A recent scan, or a fresh one. The store reuses a scan for a second, so a window that
    /// opens every few seconds costs nothing, and a `skill save` or `skill remove` settles the next
    /// look.</summary>
    public SkillSnapshot Current()
    {
        lock (_gate)
        {
            var snapshot = _snapshot;
            // A snapshot is reused only when no change has been made since it was taken and it is
            // under RescanMilliseconds old. TickCount64 is used because it does not move when the
            // wall clock is changed.
            return snapshot != null && _snapshotVersion == _version &&
                   Environment.TickCount64 - _scannedAt < RescanMilliseconds
                ? snapshot
                : ScanLocked();
        }
    }

    /// <summary>Every skill that is on now: `null` when there is none, so the prompt is unchanged.</summary>
    public string? IndexSection() => SkillIndex.Section(Current().On);

    /// <summary>What is on right now and how to request a change, from one scan.</summary>
    public (string? Section, string Pointer) Index()
    {
        var on = Current().On.ToArray();
        return (SkillIndex.Section(on), SkillIndex.Pointer(on));
    }

    /// <summary>
    /// Reads a skill for the agent's `skill` tool: the parsed document. Throws
    /// `InvalidOperationException` with one plain line the agent can relay when the skill is off,
    /// missing, broken, or a user skill the user has not approved.
    /// </summary>
    public SkillRead ReadForAgent(string id)
    {
        SkillPaths.RequireName(id);
        lock (_gate)
        {
            var state = LoadState();
            var user = Path.Combine(UserRoot, id);
            // The user's folder is checked first, and a plain file with the skill's name counts
            // too, so a built-in skill of the same name is never read in its place.
            if (Directory.Exists(user) || File.Exists(user))
                return ReadOneQuietly(SkillSource.User, UserRoot, id, state);
            if (BuiltInRoot is { } builtIn && Directory.Exists(Path.Combine(builtIn, id)))
                return ReadOneQuietly(SkillSource.BuiltIn, builtIn, id, state);

            // Rescans only to build the error text. At most 50 names are listed: with 53 skills
            // on, the line ends ", and 3 more."
            var names = ScanLocked().On.Select(s => s.Name).ToArray();
            throw new InvalidOperationException(
                $"{SkillPaths.NotFound(id)} {(names.Length == 0 ? "No skill is on." : "Skills that are on: " + string.Join(", ", names.Take(50)) + (names.Length > 50 ? $", and {names.Length - 50} more." : "."))}");
        }
    }

    /// <summary>
    /// Reads one skill's SKILL.md for the editor, or throws `InvalidOperationException` with a line
    /// the window can show. The caller keeps the hash: saving against a hash that has moved on is
    /// how an edit in another window is noticed.
    /// </summary>
    public (string Text, string Sha256) ReadText(SkillEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var root = entry.Source == SkillSource.User
            ? UserRoot
            : BuiltInRoot ?? throw new InvalidOperationException("This app has no built-in skills folder.");
        var skillFile = SkillPaths.TryResolve(entry.Name, root) ??
                        throw new InvalidOperationException($"'{SkillDocument.Shown(entry.Name)}' has no SKILL.md.");
        var bytes = ReadCapped(skillFile);
        // The parser tolerates a byte-order mark; the text the editor shows must not carry one, or
        // a save rewrites the file's first line and changes the file for no reason. The stream keeps
        // its own leading mark, so bytes and hash still name the file on disk.
        return (new UTF8Encoding(false, false).GetString(bytes).TrimStart('\uFEFF'), Sha256(bytes));
    }

    // ------------------------------------------------------------------
    // Writing
    // ------------------------------------------------------------------

    /// <summary>
    /// Saves SKILL.md text as a new user skill. Refuses a name that already exists in the user's
    /// folder, on or off, since a skill a user and the code agree on cannot be replaced by a typo.
    /// The text is validated before anything is written.
    /// </summary>
    public SkillEntry Create(string text, DateTimeOffset? now = null)
    {
        var (document, bytes) = Prepare(text);
        using (Changing())
        {
            var folder = UserFolder(document.Name);
            // A plain file with this name also blocks the create, since the folder could not be
            // made over it.
            if (Directory.Exists(folder) || File.Exists(folder))
                throw new InvalidOperationException(
                    $"You already have a skill named '{document.Name}'.");
            Directory.CreateDirectory(folder);
            WriteSkillFile(folder, bytes);
            var state = LoadState();
            // Text saved here was just written by the user, so it goes in approved and any off
            // mark is cleared.
            Approve(state, document.Name, Sha256(bytes));
            state.Origins[document.Name] = new SkillOrigin("created", null, now ?? DateTimeOffset.UtcNow);
            return Commit(state, document.Name);
        }
    }

    /// <summary>
    /// Saves SKILL.md text for a skill already in the user's folder. A new name in the text renames
    /// the folder, as long as no other skill holds that name.
    /// </summary>
    public SkillEntry Save(string currentName, string text)
    {
        SkillPaths.RequireName(currentName);
        var (document, bytes) = Prepare(text);
        using (Changing())
        {
            var folder = ExistingUserFolder(currentName);
            var state = LoadState();
            if (!string.Equals(document.Name, currentName, StringComparison.Ordinal))
            {
                // Renaming onto a name that is already taken fails before anything moves, so the
                // old folder and its state stay as they were.
                var renamed = UserFolder(document.Name);
                if (Directory.Exists(renamed) || File.Exists(renamed))
                    throw new InvalidOperationException(
                        $"You already have a skill named '{document.Name}'.");
                // The folder moves before the new text is written. A failed write leaves the old
                // text under the new name, and the state file is not yet saved.
                Directory.Move(folder, renamed);
                folder = renamed;
                // Rename carries the origin and the off mark across but drops the old approval.
                // The Approve below records the hash of the new bytes.
                Rename(state, currentName, document.Name);
            }
            WriteSkillFile(folder, bytes);
            Approve(state, document.Name, Sha256(bytes));
            return Commit(state, document.Name);
        }
    }

    /// <summary>Approves a user skill's SHA-256 without changing its bytes.</summary>
    public SkillEntry Approve(string name, string sha256)
    {
        SkillPaths.RequireName(name);
        // Same form LoadState keeps: 64 lowercase hex characters, exactly what Sha256 returns.
        if (sha256 is null || sha256.Length != 64 || !sha256.All(char.IsAsciiHexDigitLower))
            throw new ArgumentException("A skill approval is a lowercase SHA-256.", nameof(sha256));
        using (Changing())
        {
            // Called only to throw when there is no such folder or it links outside the root; the
            // path it returns is not needed.
            ExistingUserFolder(name);
            var state = LoadState();
            Approve(state, name, sha256);
            return Commit(state, name);
        }
    }

    /// <summary>Turns a skill on or off. The file stays where it is either way.</summary>
    public void SetOn(string name, bool on)
    {
        SkillPaths.RequireName(name);
        using (Changing())
        {
            var state = LoadState();
            // Removing first makes both directions idempotent: turning on a skill that is already
            // on, or off one that is already off, leaves one entry or none.
            state.Off.Remove(name);
            if (!on) state.Off.Add(name);
            SaveState(state);
            _version++;
        }
    }

    /// <summary>
    /// Deletes the skill folder. `deleteFolder` moves it to the recycle bin on the app's UI, since
    /// Core has none; left null the folder goes directly. A skill that ships with the app is not
    /// here, so this only ever takes a skill the user added.
    /// </summary>
    public void Remove(string name, Action<string>? deleteFolder = null)
    {
        SkillPaths.RequireName(name);
        using (Changing())
        {
            var folder = UserFolder(name);
            if (!Directory.Exists(folder))
                throw new InvalidOperationException($"You have no skill named '{name}'.");
            // A linked folder is deleted as a link even when deleteFolder is given, so the
            // recycle-bin path never sees it.
            if (new DirectoryInfo(folder).Attributes.HasFlag(FileAttributes.ReparsePoint))
                Directory.Delete(folder); // a link removes only the link, never its target
            else if (deleteFolder != null) deleteFolder(folder);
            else Directory.Delete(folder, recursive: true);
            // State is loaded only after the folder is gone. If the delete throws, the skill keeps
            // its approval and origin.
            var state = LoadState();
            Forget(state, name);
            SaveState(state);
            _version++;
        }
    }

    // ------------------------------------------------------------------
    // Importing
    // ------------------------------------------------------------------

    /// <summary>
    /// Looks at a skill before it is saved: a skill folder, the folder's SKILL.md file, or a .zip of
    /// one folder (a skill's own top-level folder, or the skill at the zip's top level). Nothing is
    /// written. The shown text is exactly what commit writes, byte for byte, so what the user read
    /// is what the agent gets. Reads each file once.
    /// </summary>
    public SkillImport PrepareImport(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var source = Path.GetFullPath(path);
        (byte[] bytes, string? containerName, int ignored) read;
        // A .zip is checked before the SKILL.md name, and a SKILL.md file stands for its whole
        // folder. Any other file or path is refused.
        if (File.Exists(source) && string.Equals(Path.GetExtension(source), ".zip", StringComparison.OrdinalIgnoreCase))
            read = FromZip(source);
        else if (File.Exists(source) && string.Equals(Path.GetFileName(source), SkillDocument.FileName, StringComparison.OrdinalIgnoreCase))
            read = FromFolder(Path.GetDirectoryName(source)!);
        else if (Directory.Exists(source))
            read = FromFolder(source);
        else
            throw new InvalidOperationException("Choose a skill folder, its SKILL.md, or a .zip file.");

        var parse = SkillDocument.Parse(read.bytes, read.containerName);
        // The parser states its own message; anything without a document is one of them
        if (parse.Document is not { } doc)
            throw new InvalidOperationException(parse.Error!);
        var import = new SkillImport
        {
            SourcePath = source,
            Document = doc,
            Text = Encoding.UTF8.GetString(read.bytes).TrimStart('\uFEFF'),
            Bytes = read.bytes,
            Sha256 = Sha256(read.bytes),
            IgnoredFiles = read.ignored,
            ReplacesUserSkill = Directory.Exists(UserFolder(doc.Name)),
        };
        var builtIn = BuiltInRoot;
        import.OverridesBuiltIn = builtIn is not null && Directory.Exists(Path.Combine(builtIn, doc.Name));
        return import;
    }

    /// <summary>
    /// Writes the skill shown by `PrepareImport` and marks it approved, because the user just
    /// reviewed those exact bytes. A skill already in the user's folder is replaced; its origin
    /// record is updated. Refuses bytes that moved on since the import was prepared, and a folder
    /// that links outside the skills folder.
    /// </summary>
    public SkillEntry CommitImport(SkillImport import, DateTimeOffset? now = null)
    {
        ArgumentNullException.ThrowIfNull(import);
        // Hashed again so bytes changed on the object after PrepareImport cannot be written under
        // the approval that was shown.
        if (!string.Equals(Sha256(import.Bytes), import.Sha256, StringComparison.Ordinal))
            throw new InvalidOperationException("The skill changed after it was shown. Import it again.");
        var name = import.Document.Name;
        SkillPaths.RequireName(name);
        using (Changing())
        {
            var folder = UserFolder(name);
            // An existing folder is checked to be really inside the root before it is overwritten;
            // a new one is created by a join already proved lexically inside.
            if (Directory.Exists(folder)) ExistingUserFolder(name);
            else Directory.CreateDirectory(folder);
            WriteSkillFile(folder, import.Bytes);
            var state = LoadState();
            Approve(state, name, import.Sha256);
            state.Origins[name] = new SkillOrigin("imported", import.SourcePath, now ?? DateTimeOffset.UtcNow);
            return Commit(state, name);
        }
    }

    // ------------------------------------------------------------------
    // Internals
    // ------------------------------------------------------------------

    public static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private SkillSnapshot ScanLocked()
    {
        var state = LoadState();
        var all = new List<SkillEntry>();
        // User names are compared ignoring case here, so a user folder that differs from a
        // built-in only in case still marks that built-in Overridden.
        var userNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in Folders(UserRoot))
        {
            userNames.Add(Path.GetFileName(folder));
            all.Add(ReadEntry(SkillSource.User, UserRoot, folder, state, overridden: false));
        }
        var builtIns = new HashSet<string>(StringComparer.Ordinal);
        if (BuiltInRoot is { } builtIn)
            foreach (var folder in Folders(builtIn))
            {
                var name = Path.GetFileName(folder);
                builtIns.Add(name);
                all.Add(ReadEntry(SkillSource.BuiltIn, builtIn, folder, state, userNames.Contains(name)));
            }
        // A second pass, because user entries are read before the built-in names are known.
        // Sorting by name then by source puts each user entry just before the built-in it
        // overrides.
        var entries = all
            .Select(e => e.Source == SkillSource.User && builtIns.Contains(e.Name) ? With(e, true) : e)
            .OrderBy(e => e.Name, StringComparer.Ordinal)
            .ThenBy(e => e.Source)
            .ToArray();
        _snapshot = new SkillSnapshot(entries);
        _scannedAt = Environment.TickCount64;
        _snapshotVersion = _version;
        return _snapshot;
    }

    private static IEnumerable<string> Folders(string root)
    {
        if (!Directory.Exists(root)) return Array.Empty<string>();
        // A folder the app cannot read is for that folder only. Bounded, so One Drive with thousands
        // of directories cannot stall every window: the rest show up as later scans run.
        try
        {
            // Sorted before the cap, so the same first MaxFolders folders appear on every scan.
            // Folders whose names start with a dot are never listed.
            return Directory.EnumerateDirectories(root)
                .Where(d => !Path.GetFileName(d).StartsWith('.'))
                .OrderBy(d => d, StringComparer.Ordinal)
                .Take(MaxFolders)
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    private SkillEntry ReadEntry(SkillSource source, string root, string folder, State state, bool overridden)
    {
        var name = Path.GetFileName(folder);
        var file = Path.Combine(folder, SkillDocument.FileName);
        string? problem = null;
        SkillDocument? doc = null;
        string? sha = null;
        long length = 0;
        // The folder name is checked before any path is built from it, so a bad name never reaches
        // the file system.
        if (SkillDocument.NameProblem(name) is not null)
            problem = $"The folder name '{SkillDocument.Shown(name)}' is not a skill name: use lowercase letters a-z, digits and single hyphens.";
        else
        {
            string? path = null;
            try
            {
                path = SkillPaths.TryResolve(name, root);
                if (path is null) problem = $"This folder has no {SkillDocument.FileName}.";
            }
            catch (InvalidOperationException) { problem = "This skill's folder links outside the skills folder, so Dalrenor does not read it."; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { problem = ex.Message; }
            if (path is not null)
                try
                {
                    // ReadFile can still throw on a file that grows past the cap between the
                    // length check and the read; that lands in the catch below as the entry's
                    // problem.
                    var read = ReadFile(path, name);
                    length = read.Length;
                    sha = read.Sha256;
                    problem = read.Parse.Error;
                    doc = read.Parse.Document;
                }
                catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
                {
                    problem = ex.Message;
                }
        }
        // Only a user skill can be approved, and only when the approved hash matches the bytes
        // read in this scan. A file that could not be hashed is never approved.
        var approved = source == SkillSource.User && sha is not null &&
            state.Approved.TryGetValue(name, out var approvedHash) && approvedHash == sha;
        // Order matters: Overridden wins over everything, then Invalid, then Off. A built-in that
        // reaches the next test is On without any approval. A user skill with a hash on record
        // that no longer matches is Changed; one never approved is New.
        var status = source == SkillSource.BuiltIn && overridden ? SkillStatus.Overridden
            : problem is not null ? SkillStatus.Invalid
            : state.Off.Contains(name) ? SkillStatus.Off
            : source == SkillSource.BuiltIn || approved ? SkillStatus.On
            : state.Approved.ContainsKey(name) ? SkillStatus.Changed
            : SkillStatus.New;
        return new SkillEntry
        {
            Name = name, Source = source, Folder = folder, FilePath = file,
            Status = status, Document = doc, Error = problem, Sha256 = sha, Bytes = length,
            Origin = source == SkillSource.User && state.Origins.TryGetValue(name, out var origin) ? origin : null,
            Approved = approved,
        };
    }

    private static SkillEntry With(SkillEntry e, bool overrides) => new()
    {
        Name = e.Name, Source = e.Source, Folder = e.Folder, FilePath = e.FilePath, Status = e.Status,
        Document = e.Document, Error = e.Error, Sha256 = e.Sha256, Bytes = e.Bytes,
        Origin = e.Origin, Approved = e.Approved, OverridesBuiltIn = overrides,
    };

    private static FileRead ReadFile(string path, string folderName)
    {
        // The length is known before the bytes, so one that could never be a skill is not read at all
        var length = new FileInfo(path).Length;
        // 64 KiB is the ceiling on a SKILL.md everywhere in this file, here and in ReadCapped and
        // FromZip.
        if (length > SkillDocument.MaxFileBytes)
            return new FileRead(length, null, SkillParseResult.Fail(SkillDocument.TooLarge(length)));
        var bytes = ReadCapped(path);
        return new FileRead(bytes.LongLength, Sha256(bytes), SkillDocument.Parse(bytes, folderName));
    }

    private static SkillRead ReadOneQuietly(SkillSource source, string root, string id, State state)
    {
        // Only I/O errors are rewrapped. The InvalidOperationExceptions from ReadOne pass through
        // with their own message.
        try { return ReadOne(source, root, id, state); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new InvalidOperationException($"Skill '{id}' could not be read just now. Try again, or tell the user."); }
    }

    private static SkillRead ReadOne(SkillSource source, string root, string id, State state)
    {
        var path = SkillPaths.TryResolve(id, root) ??
                   throw new InvalidOperationException($"Skill '{id}' has no {SkillDocument.FileName}, so it cannot be read.");
        var bytes = ReadCapped(path);
        var parse = SkillDocument.Parse(bytes, id);
        if (parse.Document is not { } doc) throw new InvalidOperationException($"Skill '{id}' is not valid: {parse.Error}");
        // Parsing comes first, so a broken skill is reported as broken even when it is also off.
        if (state.Off.Contains(id))
            throw new InvalidOperationException($"Skill '{id}' is off. The user can turn it on in Settings > Skills.");
        if (source == SkillSource.User)
        {
            // Approval is re-proved with these exact bytes, so a read can never hand over text the
            // user did not approve
            if (!state.Approved.TryGetValue(id, out var approved))
                throw new InvalidOperationException(
                    $"Skill '{id}' was added outside Dalrenor and is off until the user reviews it in Settings > Skills.");
            if (approved != Sha256(bytes))
                throw new InvalidOperationException(
                    $"Skill '{id}' changed outside Dalrenor and is off until the user reviews it in Settings > Skills.");
        }
        return new SkillRead(id, source, doc);
    }

    private static byte[] ReadCapped(string path)
    {
        // Sharing read, write and delete lets an editor or a sync client keep the file open while
        // it is read here.
        using var read = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        // Open the same handle the length is read from, so the file cannot change between the size
        // check and the read; read one past the ceiling to tell exactly-the-ceiling from over it
        if (read.Length > SkillDocument.MaxFileBytes) throw new InvalidOperationException(SkillDocument.TooLarge(read.Length));
        var buffer = new byte[SkillDocument.MaxFileBytes + 1];
        var count = 0;
        // Read may return fewer bytes than asked for, so it loops until the buffer is full or the
        // stream ends.
        while (count < buffer.Length)
        {
            var n = read.Read(buffer, count, buffer.Length - count);
            if (n == 0) break;
            count += n;
        }
        if (count > SkillDocument.MaxFileBytes) throw new InvalidOperationException(SkillDocument.TooLarge(count));
        // Copies only the bytes read, so a 1,000-byte file gives a 1,000-byte array, not a
        // 65,537-byte one.
        return buffer[..count];
    }

    private static (byte[] Bytes, string? ContainerName, int Ignored) FromFolder(string folder)
    {
        var skillFile = Path.Combine(folder, SkillDocument.FileName);
        if (!File.Exists(skillFile)) throw new InvalidOperationException($"This folder has no {SkillDocument.FileName}.");
        var bytes = ReadCapped(skillFile);
        var ignored = 0;
        // Counts every file below the folder except SKILL.md itself. Links are skipped and the
        // listing stops at MaxListedFiles. Max keeps the count at 0 when none is listed, and a
        // listing error leaves it at 0.
        try { ignored = Math.Max(0, Directory.EnumerateFiles(folder, "*", new EnumerationOptions
        { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = true })
            .Take(MaxListedFiles).Count() - 1); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // The folder's own name goes to the parser as the container name. Trimming a trailing
        // separator keeps it from being empty.
        return (bytes, Path.GetFileName(Path.TrimEndingDirectorySeparator(folder)), ignored);
    }

    private static (byte[] Bytes, string? ContainerName, int Ignored) FromZip(string path)
    {
        try
        {
            using var archive = ZipFile.OpenRead(path);
            if (archive.Entries.Count > MaxListedFiles)
                throw new InvalidOperationException($"This .zip holds more than {MaxListedFiles:N0} files, too many for one skill.");
            var skills = archive.Entries
                .Select(e => (Entry: e, Parts: e.FullName.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries)))
                .Where(x => x.Parts.Length is 1 or 2 && x.Parts[^1] == SkillDocument.FileName &&
                            !x.Parts[0].StartsWith("__MACOSX", StringComparison.Ordinal))
                .ToArray();
            if (skills.Length == 0)
                throw new InvalidOperationException($"This .zip has no {SkillDocument.FileName} at its top level or in a folder at its top level.");
            if (skills.Length > 1)
                throw new InvalidOperationException($"This .zip holds {skills.Length} skills ({string.Join(", ", skills.Take(5).Select(f => SkillDocument.Shown(f.Parts[0])))}). Import them one at a time.");
            var (entry, parts) = skills[0];
            // Capped as it is read: a zip cannot be trusted to know its length
            if (entry.Length > SkillDocument.MaxFileBytes) throw new InvalidOperationException(SkillDocument.TooLarge(entry.Length));
            using var stream = entry.Open();
            var buffer = new byte[SkillDocument.MaxFileBytes + 1];
            var count = 0;
            while (count < buffer.Length)
            {
                var n = stream.Read(buffer, count, buffer.Length - count);
                if (n == 0) break;
                count += n;
            }
            if (count > SkillDocument.MaxFileBytes) throw new InvalidOperationException(SkillDocument.TooLarge(count));
            // Entries with an empty Name are directories, so this counts files other than the
            // SKILL.md taken.
            var ignored = archive.Entries.Count(e => e.Name.Length > 0) - 1;
            // A container name is given only when SKILL.md sat in a folder; one at the zip's top
            // level has none.
            return (buffer[..count], parts.Length == 2 ? parts[0] : null, ignored);
        }
        // A damaged archive is the file's problem, stated plainly rather than as a stack trace
        catch (InvalidDataException ex) { throw new InvalidOperationException("This .zip could not be read: " + ex.Message); }
    }

    /// <summary>The bytes a save writes for editor text, checked before anything is written.</summary>
    private static (SkillDocument Document, byte[] Bytes) Prepare(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // LF on disk, on every platform
        var bytes = new UTF8Encoding(false).GetBytes(text.ReplaceLineEndings("\n"));
        var parse = SkillDocument.Parse(bytes, null);
        if (parse.Document is not { } doc) throw new InvalidOperationException(parse.Error!);
        return (doc, bytes);
    }

    /// <summary>The user's folder for a name, proving the join cannot leave the root.</summary>
    private string UserFolder(string name)
    {
        var folder = Path.GetFullPath(Path.Combine(UserRoot, name));
        // This proves only the joined path; whether the folder on disk links elsewhere is checked
        // by ExistingUserFolder.
        if (!PathContainment.IsLexicalChild(UserRoot, folder))
            throw new InvalidOperationException($"'{SkillDocument.Shown(name)}' is not a skill name.");
        return folder;
    }

    private string ExistingUserFolder(string name)
    {
        var folder = UserFolder(name);
        if (!Directory.Exists(folder)) throw new InvalidOperationException($"You have no skill named '{name}'.");
        // Unlike the lexical check, this is checked against the folder as it is on disk, so a
        // linked folder is refused before it is written.
        if (!PathContainment.IsInside(UserRoot, folder))
            throw new InvalidOperationException($"'{name}' links outside the skills folder, so Dalrenor will not write to it.");
        return folder;
    }

    private static void WriteSkillFile(string folder, byte[] bytes)
    {
        var path = Path.Combine(folder, SkillDocument.FileName);
        // The temp file sits in the same folder, so the move replaces SKILL.md in one step and
        // never leaves it half written.
        var temp = Path.Combine(folder, $".{SkillDocument.FileName}.{Guid.NewGuid():N}.tmp");
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, path, true);
    }

    private SkillEntry Commit(State state, string name)
    {
        SaveState(state);
        _version++;
        // Rescans inside the lock so the entry returned shows the state just saved.
        return ScanLocked().Find(name, SkillSource.User)
               ?? throw new InvalidOperationException($"'{name}' was written but could not be read back.");
    }

    /// <summary>
    /// Gate on the state file: the monitor covers threads in this process; the mutex covers two app
    /// instances, so each save's read, merge and write is whole.
    /// </summary>
    private StateLock Changing() => new(this);

    private sealed class StateLock : IDisposable
    {
        private readonly SkillStore _store;
        private readonly Mutex _mutex;
        public StateLock(SkillStore store)
        {
            _store = store;
            // The monitor is taken before the mutex and released after it, the reverse order, so
            // every path out of this class leaves in the same order.
            Monitor.Enter(store._gate);
            Mutex? mutex = null;
            try
            {
                mutex = new Mutex(false, store.MutexName);
                bool held;
                // Waits up to 10 seconds for another instance before giving up with a message the
                // user can act on.
                try { held = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
                catch (AbandonedMutexException) { held = true; } // its owner died, the state is whole or merges cleanly
                if (!held) throw new InvalidOperationException("Another Dalrenor window is changing skills. Try again.");
                _mutex = mutex;
            }
            catch (Exception ex)
            {
                mutex?.Dispose(); // a failed constructor never reaches Dispose, so the handle never leaks
                Monitor.Exit(store._gate);
                // Other failures, such as an error creating the mutex, are rewrapped so callers
                // only ever see InvalidOperationException.
                if (ex is InvalidOperationException) throw;
                throw new InvalidOperationException("Skills could not be locked for this change. Try again.", ex);
            }
        }

        public void Dispose()
        {
            _mutex.ReleaseMutex();
            _mutex.Dispose();
            Monitor.Exit(_store._gate);
        }
    }

    /// <summary>
    /// The path is upper-cased, so two instances that spell the same state path in different case
    /// share one mutex. 16 hex characters of the hash keep the name short.
    /// </summary>
    private string MutexName => "Dalrenor-Skills-" + Sha256(Encoding.UTF8.GetBytes(StatePath.ToUpperInvariant()))[..16];

    private static void Approve(State state, string name, string sha256)
    {
        state.Approved[name] = sha256;
        // Approving always turns a skill on as well.
        state.Off.Remove(name);
    }

    private static void Rename(State state, string from, string to)
    {
        if (state.Origins.Remove(from, out var origin)) state.Origins[to] = origin;
        if (state.Off.Remove(from)) state.Off.Add(to);
        // Approval is tied to a name, so a renamed skill has none until its new bytes are
        // approved.
        state.Approved.Remove(from);
    }

    private static void Forget(State state, string name)
    {
        state.Approved.Remove(name);
        state.Off.Remove(name);
        state.Origins.Remove(name);
    }

    private State LoadState()
    {
        try
        {
            _stateUnread = false;
            if (!File.Exists(StatePath)) return new State();
            // A state file this large is not one this app wrote, so it is ignored like every other
            // damaged state rather than loaded into memory
            if (new FileInfo(StatePath).Length > 4 * 1024 * 1024) return new State();
            var file = JsonSerializer.Deserialize<StateFile>(JsonOptions.StripUtf8Bom(File.ReadAllBytes(StatePath)), StateJson) ?? new StateFile();
            var state = new State();
            // Entries with a bad name or a malformed hash are dropped one by one, so one bad entry
            // does not discard the rest of the file.
            foreach (var (name, hash) in file.Approved ?? new Dictionary<string, string>())
                if (SkillDocument.IsValidName(name) && hash is { Length: 64 } h && h.All(char.IsAsciiHexDigitLower))
                    state.Approved[name] = h;
            foreach (var name in file.Off ?? [])
                if (SkillDocument.IsValidName(name)) state.Off.Add(name);
            foreach (var (name, origin) in file.Origins ?? new Dictionary<string, SkillOrigin>())
                if (SkillDocument.IsValidName(name) && origin is not null) state.Origins[name] = origin;
            return state;
        }
        // A damaged state file is not something the user can be asked to repair
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _stateUnread = true; return new State(); }
        catch (JsonException) { return new State(); }
    }

    private void SaveState(State state)
    {
        if (_stateUnread)
            throw new InvalidOperationException("Skill settings could not be read just now. Try again.");
        var file = new StateFile
        {
            Approved = state.Approved.OrderBy(p => p.Key, StringComparer.Ordinal).ToDictionary(p => p.Key, p => p.Value),
            Off = state.Off.Order(StringComparer.Ordinal).ToList(),
            Origins = state.Origins.OrderBy(p => p.Key, StringComparer.Ordinal).ToDictionary(p => p.Key, p => p.Value),
        };
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        var json = JsonSerializer.SerializeToUtf8Bytes(file, StateJson);
        var temp = StatePath + $".{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(temp, json);
        File.Move(temp, StatePath, true); // whole new content or the old content, never a half-written file
    }

    private static readonly JsonSerializerOptions StateJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    private sealed class State
    {
        public Dictionary<string, string> Approved { get; } = new(StringComparer.Ordinal);
        public HashSet<string> Off { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, SkillOrigin> Origins { get; } = new(StringComparer.Ordinal);
    }

    private sealed record FileRead(long Length, string? Sha256, SkillParseResult Parse);

    private sealed class StateFile
    {
        /// <summary>
        /// Written to the file with the rest of the state; LoadState does not read it.
        /// </summary>
        public int Version { get; set; } = 1;
        public Dictionary<string, string>? Approved { get; set; }
        public List<string>? Off { get; set; }
        public Dictionary<string, SkillOrigin>? Origins { get; set; }
    }
}
