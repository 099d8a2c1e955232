/*
 * Drives RetrieveService through a fake retrieve client and checks the job it returns: the
 * free-space gate, the C-MOVE to C-GET fallback, and how caller cancellation differs from the
 * service's own timeout. The last test checks JobQueue's concurrency limit. Its jobs block on one
 * shared TaskCompletionSource, so the number started can be counted while the slots stay full.
 */
using OpenDicomBurn.Application;
using OpenDicomBurn.Domain;
using OpenDicomBurn.Domain.Jobs;
using Xunit;

namespace OpenDicomBurn.Tests.Application;

public sealed class RetrieveAndQueueTests
{
    /// <summary>
    /// The C-MOVE preference is the case in which a failed move falls back to C-GET in the tests
    /// below.
    /// </summary>
    private static readonly PacsNode Node = new() { Id = Guid.NewGuid(), Host = "pacs", PreferredRetrieve = RetrieveMode.CMove };

    /// <summary>
    /// Staging goes to the temp folder. The free-space predicate ignores its argument and returns
    /// lowSpace, and the timeout is passed on as given, null included.
    /// </summary>
    private static RetrieveService Service(FakeRetrieveClient client, CountingFinalizer finalizer, bool lowSpace = false, TimeSpan? timeout = null)
        => new(client, finalizer, new FixedClock(), Path.GetTempPath(), _ => lowSpace, overallTimeout: timeout);

    [Fact]
    public async Task Low_free_space_fails_the_job_before_any_retrieve()
    {
        // Move throws if reached, so a Failed job carrying the space message shows that the check
        // ran first.
        var client = new FakeRetrieveClient { Move = _ => throw new InvalidOperationException("must not run") };

        var job = await Service(client, new CountingFinalizer(), lowSpace: true).RunAsync(Node, "1.2");

        Assert.Equal(JobState.Failed, job.State);
        Assert.StartsWith("Insufficient free space", job.ErrorText);
    }

    [Fact]
    public async Task A_failed_move_falls_back_to_get_and_reports_the_fallback()
    {
        var finalizer = new CountingFinalizer();
        var client = new FakeRetrieveClient
        {
            Move = _ => Task.FromResult(RetrieveOutcome.Failed("C-MOVE failed: unknown destination", 0, 0)),
            Get = _ => Task.FromResult(RetrieveOutcome.Ok(3)),
        };

        var job = await Service(client, finalizer).RunAsync(Node, "1.2");

        // Completed with the C-GET outcome's count of 3 and the fallback noted in ErrorText; the
        // library is finalized once.
        Assert.Equal((JobState.Completed, 3, "Completed via C-GET fallback."), (job.State, job.CompletedSubOperations, job.ErrorText));
        Assert.Equal(1, finalizer.Calls);

        client.Get = _ => Task.FromResult(RetrieveOutcome.Failed("C-GET failed: refused", 0, 2));
        // When both fail, the message prefixes the C-GET error, and the failed count of 2 comes
        // from the C-GET outcome.
        var failed = await Service(client, finalizer).RunAsync(Node, "1.2");
        Assert.Equal("C-MOVE then C-GET fallback both failed: C-GET failed: refused", failed.ErrorText);
        Assert.Equal(2, failed.FailedSubOperations);

        var getNode = new PacsNode { Id = Node.Id, PreferredRetrieve = RetrieveMode.CGet };
        // GetCalls stays at 2 from the two earlier runs. This node therefore makes no GetAsync
        // call, and its error carries no fallback wording.
        var plain = await Service(client, finalizer).RunAsync(getNode, "1.2");
        Assert.Equal("C-MOVE failed: unknown destination", plain.ErrorText);
        Assert.Equal(2, client.GetCalls);
    }

    [Fact]
    public async Task Cancellation_and_a_stall_end_differently()
    {
        var client = new FakeRetrieveClient
        {
            Move = async ct =>
            {
                await Task.Delay(Timeout.Infinite, ct);
                return RetrieveOutcome.Ok(0);
            },
        };
        // Only the first run gets this token, which fires after 100 ms.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));

        var cancelled = await Service(client, new CountingFinalizer()).RunAsync(Node, "1.2", cancellationToken: cts.Token);
        var stalled = await Service(client, new CountingFinalizer(), timeout: TimeSpan.FromMilliseconds(100)).RunAsync(Node, "1.2");

        // The caller's token ends in Cancelled, while the service's own 100 ms timeout ends in
        // Failed with a timeout message.
        Assert.Equal(JobState.Cancelled, cancelled.State);
        Assert.Equal(JobState.Failed, stalled.State);
        Assert.StartsWith("Retrieve timed out", stalled.ErrorText);
    }

    [Fact]
    public async Task Queue_runs_at_most_its_concurrency_and_skips_jobs_cancelled_before_start()
    {
        await using var queue = new JobQueue(2);
        // Continuations run asynchronously, so TrySetResult does not run the released jobs inline
        // on the test thread.
        var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        int running = 0, peak = 0, started = 0;
        Func<CancellationToken, Task<RetrieveJob>> work = async _ =>
        {
            Interlocked.Increment(ref started);
            int now = Interlocked.Increment(ref running);
            InterlockedMax(ref peak, now);
            await release.Task;
            Interlocked.Decrement(ref running);
            return new RetrieveJob();
        };

        // Three jobs fill both slots and leave one waiting. The fourth is cancelled while it still
        // waits behind them.
        var handles = Enumerable.Range(0, 3).Select(_ => queue.Enqueue(work)).ToList();
        var skipped = queue.Enqueue(work);
        try
        {
            Assert.True(queue.Cancel(skipped.Id));
            // Polls for up to 200 × 20 ms = 4 s until both slots are busy.
            for (int i = 0; i < 200 && Volatile.Read(ref started) < 2; i++)
            {
                await Task.Delay(20);
            }

            // Time for a third job to start, were the queue to let it.
            await Task.Delay(100);
            Assert.Equal(2, Volatile.Read(ref started));
        }
        finally
        {
            // Released on every path, or disposing the queue would wait for the blocked jobs forever.
            release.TrySetResult();
        }

        await Task.WhenAll(handles.Select(h => h.Completion));

        // A peak of 2 shows the limit held. Three starts show the cancelled fourth job never ran,
        // and its completion ends in a cancellation exception.
        Assert.Equal(2, peak);
        Assert.Equal(3, started);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => skipped.Completion);
    }

    /// <summary>
    /// A compare-and-swap loop that raises target to value. It stops once target is already at
    /// least value, and it retries when another thread changed target between the read and the
    /// swap. With target 1 and value 2, seen is 1, the swap writes 2 and returns 1, and the loop
    /// ends.
    /// </summary>
    private static void InterlockedMax(ref int target, int value)
    {
        int seen;
        while ((seen = Volatile.Read(ref target)) < value && Interlocked.CompareExchange(ref target, value, seen) != seen)
        {
        }
    }
}
