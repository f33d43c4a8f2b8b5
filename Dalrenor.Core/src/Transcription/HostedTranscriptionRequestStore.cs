using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dalrenor.Core.IO;

namespace Dalrenor.Core.Transcription;

/// <summary>
/// One cloud transcription in progress, saved so that a restart can finish it: whose it is, which
/// audio and language, the idempotency keys and server ids of its upload and job, and how far it
/// got.
/// </summary>
public sealed class HostedTranscriptionRequest
{
    public string AccountId { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Language { get; set; } = "";
    public string? SourcePath { get; set; }
    public string? SourceIdentity { get; set; }
    public Guid UploadKey { get; set; } = Guid.NewGuid();
    public Guid JobKey { get; set; } = Guid.NewGuid();
    public string? UploadId { get; set; }
    public string? JobId { get; set; }
    public long? QuotedCredits { get; set; }
    public bool SubmitStarted { get; set; }
    public bool CancelRequested { get; set; }
    public bool ResultAcknowledged { get; set; }
}

/// <summary>
/// Keeps <see cref="HostedTranscriptionRequest"/> drafts as one JSON file each, named by account,
/// server, audio hash and language. A draft is worked on only through a <see cref="Lease"/>, and a
/// process holds at most one lease per draft at a time.
/// </summary>
public sealed class HostedTranscriptionRequestStore
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _directory;

    /// <summary>A null directory means the app's own local data folder.</summary>
    public HostedTranscriptionRequestStore(string? directory)
    {
        _directory = directory ?? Path.Combine(UserDataRoots.LocalAppDataRoot, "transcription-requests");
    }

    /// <summary>The saved drafts of this account on this server.</summary>
    public IReadOnlyList<HostedTranscriptionRequest> Pending(string accountId, string baseUrl)
    {
        if (!Directory.Exists(_directory)) return [];
        var found = new List<HostedTranscriptionRequest>();
        foreach (var file in Directory.EnumerateFiles(_directory, "*.json"))
        {
            var request = Read(file);
            if (request is not null && request.AccountId == accountId && request.BaseUrl == baseUrl)
                found.Add(request);
        }
        return found;
    }

    /// <summary>
    /// Takes the draft for this audio, waiting while another run holds it. Without
    /// <paramref name="resumeOnly"/> a missing draft is started afresh; with it, a missing draft
    /// throws FileNotFoundException.
    /// </summary>
    public async Task<Lease> AcquireAsync(string accountId, string baseUrl, string sha256, string language,
        string? sourcePath, CancellationToken cancellationToken, bool resumeOnly, string? sourceIdentity)
    {
        var path = PathFor(accountId, baseUrl, sha256, language);
        var gate = Locks.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var request = File.Exists(path) ? Read(path) : null;
            if (request is null && resumeOnly)
                throw new FileNotFoundException("The saved transcription is gone.", path);
            var isNew = request is null;
            request ??= new HostedTranscriptionRequest
            {
                AccountId = accountId, BaseUrl = baseUrl, Sha256 = sha256, Language = language,
                SourcePath = sourcePath, SourceIdentity = sourceIdentity,
            };
            var lease = new Lease(path, request, isNew, gate);
            if (isNew) lease.Save();
            return lease;
        }
        catch
        {
            gate.Release();
            throw;
        }
    }

    private string PathFor(string accountId, string baseUrl, string sha256, string language)
    {
        var key = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', accountId, baseUrl, sha256.ToUpperInvariant(), language)));
        return Path.Combine(_directory, Convert.ToHexString(key)[..32].ToLowerInvariant() + ".json");
    }

    private static HostedTranscriptionRequest? Read(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<HostedTranscriptionRequest>(File.ReadAllText(path), Json);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Exclusive use of one draft until disposed.</summary>
    public sealed class Lease : IDisposable
    {
        private readonly string _path;
        private SemaphoreSlim? _gate;

        internal Lease(string path, HostedTranscriptionRequest request, bool isNew, SemaphoreSlim gate)
        {
            _path = path;
            Request = request;
            IsNew = isNew;
            _gate = gate;
        }

        public HostedTranscriptionRequest Request { get; }

        /// <summary>True when this lease started the draft.</summary>
        public bool IsNew { get; }

        /// <summary>Writes the draft through a temporary file, so a crash leaves the old or the new copy.</summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(Request, Json));
            File.Move(temp, _path, overwrite: true);
        }

        /// <summary>Forgets the draft.</summary>
        public void Remove() => File.Delete(_path);

        public void Dispose() => Interlocked.Exchange(ref _gate, null)?.Release();
    }
}

/// <summary>A hosted upload as the server reports it.</summary>
public sealed class TranscriptionUpload
{
    public string Id { get; set; } = "";
    public string? State { get; set; }
    public List<int> StoredParts { get; set; } = [];
    public long? QuotedCredits { get; set; }
}

/// <summary>A hosted transcription job as the server reports it.</summary>
public sealed class TranscriptionJob
{
    public string Id { get; set; } = "";
    public string? Status { get; set; }
    public string? Error { get; set; }
    public int? ChunkCount { get; set; }
    public int? CompletedChunks { get; set; }
}

/// <summary>The server's answer to the capability read.</summary>
public sealed class TranscriptionCapability
{
}
