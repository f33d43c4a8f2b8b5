using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Agent;

/// <summary>
/// Per-install record for hosted starts. The backend accepts either copy of
/// the same start, so a reply loss cannot prove that a process failure happened
/// before the backend saw it.
///
/// One side of a conversation may have started a hosted turn while its idle
/// peer knew nothing. The read-only <see cref="Matches"/> is therefore a
/// cheap no-network check.
/// </summary>
public static class HostedTurnOrigins
{
    /// <summary>
    /// Records older than this are pruned only during Record, never on read.
    /// </summary>
    public static readonly TimeSpan Retention = TimeSpan.FromDays(30);
    public const int MaxRecords = 500;
    public const string FileName = "hosted-turn-origins.json";
    private const int CurrentVersion = 1;

    /// <summary>
    /// Gate guards the path overrides and _cache within one process; the named mutex in Change
    /// covers other processes.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private static string? _pathOverride;
    private static string? _defaultPathOverride;
    private static (string Path, DateTime Written, long Length, Document Model)? _cache;

    /// <summary>Contract tests only. Pass <c>null</c> to restore the <see cref="Dalrenor.Core.IO.UserDataRoots"/> LocalAppData file.</summary>
    public static void SetPathForTests(string? path)
    {
        lock (Gate) {
            _pathOverride = path;
            _cache = null;
        }
    }

    /// <summary>Tests only. Replaces the default file used when no explicit path is set.</summary>
    public static void SetDefaultPathForTests(string? path)
    {
        lock (Gate) {
            _defaultPathOverride = path;
            _cache = null;
        }
    }

    public static string FilePath
    {
        get {
            lock (Gate) {
                // The explicit test path wins over the default test path, which wins over the
                // LocalAppData file.
                return _pathOverride ?? (_defaultPathOverride ?? Path.Combine(UserDataRoots.LocalAppDataRoot, FileName));
            }
        }
    }

    /// <summary>
    /// Hashes canonical JSON and represents the nullable request conservatively.
    /// </summary>
    public static string Digest(HostedQuoteRequest? submission)
    {
        if (submission is null) return ("none");
        // The JSON round-trip fixes the serializer output as the hashed form; the same request
        // under the same options always gives the same digest.
        JsonNode canonical = JsonNode.Parse(JsonSerializer.SerializeToUtf8Bytes(submission, ChatJson.Options))!;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical.ToJsonString())))
            .ToLowerInvariant();
    }

    /// <param name="idempotencyKey">
    /// A UUID string; an empty or unparsable key is rejected.
    /// </param>
    public static void Record(string idempotencyKey, string accountId, string submissionDigest,
        DateTimeOffset? now = null)
    {
        // Guid.Empty is rejected so an all-zero key cannot pair unrelated starts.
        if (!Guid.TryParse(idempotencyKey, out Guid key) || key == Guid.Empty)
            throw new ArgumentException("A hosted turn needs a retry key.", nameof(idempotencyKey));
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(submissionDigest);
        DateTimeOffset at = now ?? DateTimeOffset.UtcNow;
        Change(document => {
            // Removing the same key first makes a repeat Record replace the entry and drop its
            // bound turn id.
            document.Turns.RemoveAll(t => t.Key == key || at - t.RecordedAt > Retention);
            document.Turns.Add(new TurnRecord { Key = key, Account = accountId, Submission = submissionDigest, RecordedAt = at });
            // On overflow the newest MaxRecords entries by RecordedAt are kept, not the most
            // recently written.
            if (document.Turns.Count > MaxRecords)
                document.Turns = [.. document.Turns.OrderByDescending(t => t.RecordedAt).Take(MaxRecords)];
            return true;
        });
    }

    /// <summary>
    /// Binds the turn id to the record for this idempotency key; a different id
    /// replaces the earlier one. Nothing happens when no record exists.
    /// </summary>
    public static void RecordTurn(string idempotencyKey, Guid turnId)
    {
        if (!Guid.TryParse(idempotencyKey, out Guid key)
            || key == Guid.Empty || turnId == Guid.Empty) return;
        Change(document => {
            TurnRecord? row = document.Turns.FirstOrDefault(t => t.Key == key);
            if (row is null || row.Turn == turnId) return false;
            row.Turn = turnId;
            return true;
        });
    }

    /// <summary>
    /// Removes the record for this idempotency key, if any.
    /// </summary>
    public static void Forget(string idempotencyKey)
    {
        if (!Guid.TryParse(idempotencyKey, out Guid key) || key == Guid.Empty) return;
        Change(document => document.Turns.RemoveAll(t => t.Key == key) > 0);
    }

    /// <summary>
    /// False on a missing or damaged file. A hit still goes through the service
    /// and refresh policy; this is not a promise that the turn exists.
    /// </summary>
    public static bool Matches(string idempotencyKey, string accountId, string submissionDigest, string? turnId)
    {
        if (string.IsNullOrWhiteSpace(accountId) ||
            !Guid.TryParse(idempotencyKey, out Guid key) || key == Guid.Empty) return false;
        // A turn id that does not parse, or parses to Guid.Empty, fails the match below unless it
        // was blank.
        Guid bound = Guid.TryParse(turnId, out Guid parsed) && parsed != Guid.Empty ? parsed : default;
        Guid? turn = bound == Guid.Empty ? null : bound;
        // A blank turnId matches any bound turn, or none; a malformed one never matches.
        if (turn is null && !string.IsNullOrWhiteSpace(turnId)) return false;
        lock (Gate) {
            Document document;
            // Read errors mean no evidence rather than an exception, so a retry falls back to the
            // normal path.
            try { document = Cached(FilePath); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
            return document.Turns.Exists(t =>
                t.Key == key &&
                string.Equals(t.Account, accountId, StringComparison.Ordinal) &&
                string.Equals(t.Submission, submissionDigest, StringComparison.Ordinal) &&
                (turn is null
                    ? true
                    : t.Turn == turn));
        }
    }

    private static void Change(Func<Document, bool> change)
    {
        lock (Gate) {
            string file = FilePath;
            using IDisposable crossProcess = CrossProcessLock(file);
            // A damaged file is moved aside before rewriting, so its content survives; the
            // timestamp suffix keeps repeated damage from colliding with overwrite disabled.
            Document document = Read(file, out bool damaged);
            if (damaged) File.Move(file, file + ".damaged-"
                + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"), overwrite: false);
            // A damaged file is always rewritten even when the change did nothing, leaving a valid
            // file in its place.
            if (!change(document) && !damaged) return;
            document.Version = CurrentVersion;
            Write(file, document);
            // Dropping the cache forces the next Matches to reread, since a write in the same
            // millisecond could leave time and length unchanged.
            _cache = null;
        }
    }

    private static Document Cached(string file)
    {
        FileInfo info = new(file);
        if (!info.Exists) return new Document();
        // Time plus length is the freshness check; another process's write is picked up without
        // taking the mutex.
        if (_cache is { } c && c.Path == file && c.Written == info.LastWriteTimeUtc && c.Length == info.Length)
            return c.Model;
        Document document = Read(file, out _);
        _cache = (file, info.LastWriteTimeUtc, info.Length, document);
        return document;
    }

    /// <summary>
    /// A damaged file is treated as no evidence and is preserved by the writer.
    /// </summary>
    private static Document Read(string file, out bool damaged)
    {
        damaged = false;
        if (!File.Exists(file)) return new Document();
        byte[] bytes = File.ReadAllBytes(file);
        try {
            Document? model = JsonSerializer.Deserialize<Document>(JsonOptions.StripUtf8Bom(bytes), Json);
            // A newer version is treated as damaged, so this build moves it aside rather than
            // writing an older shape over it.
            if (model is null || model.Version > CurrentVersion) {
                damaged = true;
                return new Document();
            }
            // Rows with an empty key, account or digest are dropped silently and do not mark the
            // file damaged.
            model.Turns = model.Turns?.Where(t => t is not null && t.Key != Guid.Empty
                && !string.IsNullOrWhiteSpace(t.Submission) && !string.IsNullOrWhiteSpace(t.Account)).ToList()
                ?? [];
            return model;
        } catch (Exception error) when (error is JsonException or NotSupportedException) {
            damaged = true;
            return new Document();
        }
    }

    private sealed class Releaser(Mutex mutex) : IDisposable
    {
        public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); }
    }

    private static IDisposable CrossProcessLock(string file)
    {
        const string Prefix = @"Local\Dalrenor.HostedTurnOrigins.";
        // Upper-casing the path lets spellings that differ only in case share one mutex; the hash
        // keeps the name short and free of path characters.
        string name = Prefix + Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(file.ToUpperInvariant()))).Substring(0, 32);
        Mutex mutex = new(false, name);
        try {
            // A wait timeout throws out of Record, RecordTurn and Forget instead of writing
            // without the lock.
            if (!mutex.WaitOne(TimeSpan.FromSeconds(10))) throw new IOException(
                "Timed out waiting for another Dalrenor process to finish writing " + FileName + ".");
        } catch (AbandonedMutexException) {
            // A prior writer lost its process; its temp and move either happened whole or not.
        } catch {
            mutex.Dispose(); throw;
        }
        return new Releaser(mutex);
    }

    private static void Write(string file, Document document)
    {
        string? directory = Path.GetDirectoryName(file);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // Writing to a unique temp file and then moving it over the target means readers see
        // either the old file or the whole new one.
        string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(document, Json));
            File.Move(temp, file, overwrite: true);
        } finally {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private sealed class Document
    {
        [JsonPropertyName("version")]
        public int Version { get; set; } = CurrentVersion;

        [JsonPropertyName("turns")]
        public List<TurnRecord> Turns { get; set; } = [];
    }

    private sealed class TurnRecord
    {
        [JsonPropertyName("key")]
        public Guid Key { get; set; }

        [JsonPropertyName("turn")]
        public Guid? Turn { get; set; }

        [JsonPropertyName("account")]
        public string Account { get; set; } = "";

        [JsonPropertyName("submission")]
        public string Submission { get; set; } = "";

        [JsonPropertyName("recordedAt")]
        public DateTimeOffset RecordedAt { get; set; }
    }
}
