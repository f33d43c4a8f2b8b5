using System.Text.Json;
using Dalrenor.Core.Generation;

namespace Dalrenor.Generation;

/// <summary>A note for the user about hosted generation, shown once (for example a suspended account).</summary>
public sealed record HostedNotice(string Kind, string Message);

/// <summary>
/// The hosted jobs this device has submitted and not yet settled, kept in one JSON file so that a
/// restart resumes them. Every read returns fresh copies; every change is written at once.
/// </summary>
public sealed class HostedPendingStore(string path)
{
    private sealed class State
    {
        public List<HostedPendingJob> Jobs { get; set; } = new();
        public List<string> SuspendedAccounts { get; set; } = new();
        public List<HostedNotice> Notices { get; set; } = new();
    }

    private readonly object _gate = new();

    public string Path { get; } = path;

    public void Upsert(HostedPendingJob job) => Change(state =>
    {
        state.Jobs.RemoveAll(j => j.PlaceholderId == job.PlaceholderId);
        state.Jobs.Add(job);
    });

    /// <summary>Applies a change to the stored job, if there is one.</summary>
    public void Update(string placeholderId, Action<HostedPendingJob> change) => Change(state =>
    {
        if (state.Jobs.FirstOrDefault(j => j.PlaceholderId == placeholderId) is not { } job) return;
        change(job);
        job.UpdatedAt = DateTimeOffset.UtcNow;
    });

    public void Remove(string placeholderId) => Change(state => state.Jobs.RemoveAll(j => j.PlaceholderId == placeholderId));

    public HostedPendingJob? FindByPlaceholder(string placeholderId) =>
        Read().Jobs.FirstOrDefault(j => j.PlaceholderId == placeholderId);

    /// <summary>The account's unfailed job that spends this quote, so one quote is never submitted twice.</summary>
    public HostedPendingJob? FindOpenByQuote(string accountId, string quoteId) =>
        Read().Jobs.FirstOrDefault(j => j.AccountId == accountId && j.QuoteId == quoteId && j.Phase != "failed");

    /// <summary>The unfailed jobs of one account in one environment.</summary>
    public IReadOnlyList<HostedPendingJob> Active(string environment, string accountId) =>
        Read().Jobs.Where(j => j.Environment == environment && j.AccountId == accountId && j.Phase != "failed").ToList();

    public bool IsSuspended(string accountId) => Read().SuspendedAccounts.Contains(accountId);

    public void Suspend(string accountId) => Change(state =>
    {
        if (!state.SuspendedAccounts.Contains(accountId)) state.SuspendedAccounts.Add(accountId);
    });

    /// <summary>Jobs recorded while no account was known pass to the account now signed in.</summary>
    public void AdoptAccount(string accountId) => Change(state =>
    {
        foreach (var job in state.Jobs.Where(j => string.IsNullOrEmpty(j.AccountId))) job.AccountId = accountId;
    });

    /// <summary>Keeps one notice per kind until it is taken.</summary>
    public void AddNotice(string kind, string message) => Change(state =>
    {
        state.Notices.RemoveAll(n => n.Kind == kind);
        state.Notices.Add(new HostedNotice(kind, message));
    });

    public IReadOnlyList<HostedNotice> TakeNotices()
    {
        List<HostedNotice> taken = new();
        Change(state =>
        {
            taken = state.Notices.ToList();
            state.Notices.Clear();
        });
        return taken;
    }

    private State Read()
    {
        lock (_gate)
            return File.Exists(Path) ? JsonSerializer.Deserialize<State>(File.ReadAllText(Path)) ?? new() : new();
    }

    private void Change(Action<State> change)
    {
        lock (_gate)
        {
            var state = Read();
            change(state);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
            // Written beside the file and moved over it, so a reader never sees half a store.
            var temporary = Path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(state));
            File.Move(temporary, Path, true);
        }
    }
}
