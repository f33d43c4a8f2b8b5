using System.Text.Json;

namespace Dalrenor.Environments;

/// <summary>
/// What one running copy of Dalrenor records about itself, so a second copy can say what
/// is in the way.
/// </summary>
public sealed record RunningInstance(int ProcessId, bool IsOfficial, string ExecutablePath, string Version)
{
    public const string FileName = "instance.json";

    /// <summary>
    /// Camel case makes the file keys "pid", "official", "path" and "version".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>The shape the record is written in.</summary>
    private sealed class Record
    {
        public int Pid { get; set; }
        public bool Official { get; set; }
        public string? Path { get; set; }
        public string? Version { get; set; }
    }

    public string Serialize()
    {
        return JsonSerializer.Serialize(
            new Record { Pid = ProcessId, Official = IsOfficial, Path = ExecutablePath, Version = Version }, JsonOptions);
    }

    public static RunningInstance? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            var record = JsonSerializer.Deserialize<Record>(json, JsonOptions);
            // A record without a positive process id or a path cannot be checked against the open
            // process, so it counts as none.
            if (record is null || record.Pid <= 0 || string.IsNullOrWhiteSpace(record.Path))
            {
                return null;
            }

            // A missing version is kept as empty rather than rejecting the record.
            return new RunningInstance(record.Pid, record.Official, record.Path, record.Version ?? "");
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null when this copy may start — no other copy is found, or only ours is — and the
    /// sentence to show otherwise.
    /// </summary>
    /// <remarks>
    /// A record is believed only where it names the open process and, where the open
    /// copy's path is known, that path; otherwise only where its file still exists under
    /// this copy's file name.
    /// </remarks>
    public static string? SecondLaunchMessage(
        string appName, bool selfOfficial, string selfPath, int openPid, string? openPath, RunningInstance? openRecord)
    {
        // A stale record left by an earlier process is ignored unless its id is the open
        // process's, and its path agrees with what is known of that process.
        var usable = openRecord is not null
            && openRecord.ProcessId == openPid
            && (openPath is not null
                ? SamePath(openRecord.ExecutablePath, openPath)
                : File.Exists(openRecord.ExecutablePath) && SameFileName(openRecord.ExecutablePath, selfPath));
        var record = usable ? openRecord : null;

        // The open process's own path wins over the recorded one when both are present.
        var otherPath = openPath ?? record?.ExecutablePath;
        // The open copy being this very executable is not a second copy, so no message.
        if (otherPath is null || SamePath(otherPath, selfPath))
        {
            return null;
        }

        // Without a record to trust, an open process with a different file name is taken as some
        // other program, not a copy of this one.
        if (record is null && !SameFileName(otherPath, selfPath))
        {
            return null;
        }

        var reason = "Both use the same projects, settings and sign-in, so one copy of " + appName + " runs at a time.";
        var found = "The open copy runs from " + otherPath + ".";
        if (record is null)
        {
            return "Another copy of " + appName + " is already open. Close it to start this one." + "\n\n" + reason + "\n" + found;
        }

        // The wording depends on which side is the official build: official open and self from
        // source, the reverse, both from source, or both official.
        var message = record.IsOfficial && !selfOfficial
            ? appName + " is already open. Close it to start the copy you built from source."
            : !record.IsOfficial && selfOfficial
                ? "A copy of " + appName + " built from source is already open. Close it to start " + appName + "."
                : !record.IsOfficial
                    ? "Another copy of " + appName + " built from source is already open. Close it to start this one."
                    : "Another copy of " + appName + " is already open. Close it to start this one.";
        return message + "\n\n" + reason + "\n" + found;
    }

    /// <summary>
    /// Whether the two paths name the same file, ignoring folder and case.
    /// </summary>
    private static bool SameFileName(string a, string b)
    {
        return string.Equals(Path.GetFileName(a), Path.GetFileName(b), StringComparison.OrdinalIgnoreCase);
    }

    public static bool SamePath(string a, string b)
    {
        try
        {
            // Full paths make "C:\\app\\.\\Dalrenor.exe" and "C:\\app\\Dalrenor.exe" equal;
            // comparison ignores case.
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path GetFullPath rejects is compared as written, still ignoring case.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
