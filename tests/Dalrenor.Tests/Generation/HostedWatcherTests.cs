/*
 * Runs HostedJobWatcher against scripted transports and a HostedPendingStore kept in a fresh temp
 * file for each test. A woken watcher advances each active job through the transport and reports
 * phase changes through OnPhase. It hands settled observations to OnSettled and drops the job once
 * that returns true. On a suspended observation it calls OnSuspended and marks the account in the
 * store, but keeps the job. While HostedJobPush.Live is set, it waits for a wake instead of
 * polling on a timer.
 */
using Dalrenor.Core.Generation;
using Dalrenor.Generation;
using Xunit;

namespace Dalrenor.Tests.Generation;

public class HostedWatcherTests
{
    private sealed class ScriptedTransport(params HostedJobObservation[] steps) : IHostedJobTransport
    {
        private int _next;
        /// <summary>
        /// Returns the steps in order, then repeats the last one for every further call.
        /// </summary>
        public Task<HostedJobObservation> AdvanceAsync(HostedPendingJob job, CancellationToken cancellationToken) =>
            Task.FromResult(steps[Math.Min(_next++, steps.Length - 1)]);
    }

    /// <summary>
    /// A unique directory for each store keeps tests from sharing pending state.
    /// </summary>
    private static HostedPendingStore NewStore() =>
        new(Path.Combine(Path.GetTempPath(), "dalrenor-pending-test", Guid.NewGuid().ToString("N"), "pending.json"));

    /// <summary>
    /// QuoteId is built from the placeholder (P3 gives q-P3), which the FindOpenByQuote lookups
    /// below rely on.
    /// </summary>
    private static HostedPendingJob Job(string placeholder, string account = "u1") => new()
    {
        Environment = "test", AccountId = account, PlaceholderId = placeholder, QuoteId = "q-" + placeholder, Phase = "pending",
    };

    [Fact]
    public async Task WatcherReportsPhasesAndDropsSettledJobs()
    {
        var store = NewStore();
        store.Upsert(Job("P1"));
        var phases = new List<string>();
        var phaseSeen = new TaskCompletionSource();
        var settled = new TaskCompletionSource<HostedJobObservation>();
        var watcher = new HostedJobWatcher(store,
            new ScriptedTransport(HostedJobObservation.Working("rendering", "j1"),
                HostedJobObservation.Succeeded(["https://cdn.example/a.mp4"], "j1", 4)), "test", "u1")
        {
            OnPhase = (_, phase) => { phases.Add(phase); phaseSeen.TrySetResult(); },
            OnSettled = (job, observation, _) => { settled.TrySetResult(observation); return Task.FromResult(true); },
        };

        watcher.Wake();
        // Waking again cuts the poll interval short, as a push from the account events does.
        await phaseSeen.Task.WaitAsync(TimeSpan.FromSeconds(30));
        watcher.Wake();
        var outcome = await settled.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // The store drops the job right after OnSettled answers true.
        for (var i = 0; i < 300 && store.FindByPlaceholder("P1") is not null; i++) await Task.Delay(10);
        watcher.Stop();

        Assert.Equal(HostedWatchKind.Succeeded, outcome.Kind);
        // Only the working step adds a phase; the succeeded step does not go through OnPhase.
        Assert.Equal(["rendering"], phases);
        Assert.Null(store.FindByPlaceholder("P1"));
    }

    private sealed class CountingTransport : IHostedJobTransport
    {
        public int Calls;
        public Task<HostedJobObservation> AdvanceAsync(HostedPendingJob job, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Calls);
            return Task.FromResult(HostedJobObservation.Working("rendering", "j1"));
        }
    }

    [Fact]
    public async Task WhileJobEventsArePushedTheWatcherWaitsForAWakeInsteadOfPolling()
    {
        var store = NewStore();
        store.Upsert(Job("P5"));
        var transport = new CountingTransport();
        var watcher = new HostedJobWatcher(store, transport, "test", "u1");
        // Live is static, so the finally block clears it to keep other tests polling normally.
        HostedJobPush.Live = true;
        try
        {
            watcher.Wake();
            // Waiting past PollInterval shows that no timed poll runs while pushes are live.
            await Task.Delay(HostedJobWatcher.PollInterval + TimeSpan.FromSeconds(1));
            // The first wake both starts the watcher and releases its wait: two rounds, then no poll.
            Assert.Equal(2, transport.Calls);
            watcher.Wake();
            for (var i = 0; i < 300 && transport.Calls < 3; i++) await Task.Delay(10);
            // The further wake adds exactly one round.
            Assert.Equal(3, transport.Calls);
        }
        finally { HostedJobPush.Live = false; watcher.Stop(); }
    }

    [Fact]
    public async Task SuspensionStopsTheWatcherAndMarksTheAccount()
    {
        var store = NewStore();
        store.Upsert(Job("P2"));
        var suspended = new TaskCompletionSource<string>();
        var watcher = new HostedJobWatcher(store, new ScriptedTransport(HostedJobObservation.Suspended()), "test", "u1")
        {
            OnSuspended = account => suspended.TrySetResult(account),
        };

        watcher.Wake();

        Assert.Equal("u1", await suspended.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.True(store.IsSuspended("u1"));
        // Suspension keeps the pending job in the store rather than dropping it.
        Assert.NotNull(store.FindByPlaceholder("P2"));
    }

    [Fact]
    public void StoreKeepsJobsPerAccountAndHandsNoticesOutOnce()
    {
        var store = NewStore();
        // P3 has an empty account id, and AdoptAccount("u1") later assigns it to u1, which is why
        // it is active for u1.
        store.Upsert(Job("P3", account: ""));
        store.Upsert(Job("P4", account: "u2") );
        // P4 is both on another account and marked failed, and its quote lookup under u2 returns
        // nothing.
        store.Update("P4", job => job.Phase = "failed");

        store.AdoptAccount("u1");
        store.AddNotice("suspended", "first");
        // Two notices of the same kind leave only the later message, and TakeNotices empties the
        // list on its first call.
        store.AddNotice("suspended", "second");

        Assert.Equal(["P3"], store.Active("test", "u1").Select(j => j.PlaceholderId));
        Assert.Equal("P3", store.FindOpenByQuote("u1", "q-P3")!.PlaceholderId);
        Assert.Null(store.FindOpenByQuote("u2", "q-P4"));
        Assert.Equal(["second"], store.TakeNotices().Select(n => n.Message));
        Assert.Empty(store.TakeNotices());
    }
}
