using System.Collections.Concurrent;
using System.Threading.Channels;

using OpenDicomBurn.Domain.Jobs;

namespace OpenDicomBurn.Application;

/// <summary>
/// An in-app, BackgroundService-style job manager: jobs are enqueued on a channel and processed by background worker loops, with configurable
/// concurrency.
///
/// Dispose it at shutdown - disposing completes the channel and lets the background worker(s) drain cleanly.
/// </summary>
public sealed class JobQueue : IAsyncDisposable {
    /// <summary>
    /// The channel is unbounded, so Enqueue never blocks or refuses a job while the channel is
    /// open; queued jobs wait in memory.
    /// </summary>
    private readonly Channel<QueuedJob> _channel = Channel.CreateUnbounded<QueuedJob>();
    /// <summary>
    /// Handles are never removed, so Cancel(id) keeps finding finished jobs and this map grows with
    /// every enqueue.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, JobHandle> _handles = new();
    private readonly List<Task> _workers;

    /// <summary>
    /// Initializes a new instance of the <see cref="JobQueue" /> class.
    /// </summary>
    /// <param name="maxConcurrency">The maximum number of jobs to run concurrently (min 1).</param>
    public JobQueue(int maxConcurrency) {
        if (maxConcurrency < 1) {
            throw new ArgumentOutOfRangeException(nameof(maxConcurrency), maxConcurrency, "Must be at least 1.");
        }

        // Each worker reads from the same channel, so at most maxConcurrency jobs run at once. For
        // example, with 2 workers a third job waits until one of the first two finishes.
        _workers = Enumerable.Range(0, maxConcurrency)
            .Select(_ => Task.Run(WorkerLoopAsync))
            .ToList();
    }

    /// <summary>
    /// Enqueues a job and returns a <see cref="JobHandle" /> to track it. The job runs as soon as a worker slot is free.
    /// </summary>
    /// <param name="work">
    /// A factory invoked by the worker, given a cancellation token that fires when <see cref="JobHandle.Cancel" /> is called; it should perform the work
    /// and resolve to the job's final <see cref="RetrieveJob" /> snapshot.
    /// </param>
    /// <returns>A handle to observe and cancel this job.</returns>
    public JobHandle Enqueue(Func<CancellationToken, Task<RetrieveJob>> work) {
        var handle = new JobHandle();
        // Continuations run asynchronously so that awaiters of Completion never run inline on a
        // worker thread or inside a Cancel call.
        var completionSource = new TaskCompletionSource<RetrieveJob>(TaskCreationOptions.RunContinuationsAsynchronously);
        handle.Completion = completionSource.Task;
        _handles[handle.Id] = handle;

        // Cancelling resolves Completion as cancelled right away, even while the work is still
        // running or still queued; the work may keep going until it observes the token.
        handle.CancellationToken.Register(() => {
            completionSource.TrySetCanceled();
        });

        // TryWrite returns false after DisposeAsync has completed the writer. That result is
        // ignored, so such a job never runs and its Completion only resolves if it is cancelled.
        _channel.Writer.TryWrite(new QueuedJob(handle, work, completionSource));

        return handle;
    }

    /// <summary>
    /// Requests cancellation of a previously-enqueued job by its id (also via the handle's <see cref="JobHandle.Cancel" />).
    /// </summary>
    /// <param name="jobId">The job's id.</param>
    /// <returns><c>True</c> if a job with that id was found; <c>false</c> otherwise.</returns>
    public bool Cancel(Guid jobId) {
        if (!_handles.TryGetValue(jobId, out JobHandle? handle)) {
            return false;
        }

        handle.Cancel();
        return true;
    }

    private async Task WorkerLoopAsync() {
        await foreach (QueuedJob job in _channel.Reader.ReadAllAsync().ConfigureAwait(false)) {
            // A job cancelled before it starts is skipped without its work being invoked at all.
            if (job.Handle.IsCancellationRequested) {
                job.CompletionSource.TrySetCanceled();
                continue;
            }

            try {
                RetrieveJob result = await job.Work(job.Handle.CancellationToken).ConfigureAwait(false);
                job.CompletionSource.TrySetResult(result);
            } catch (OperationCanceledException) {
                job.CompletionSource.TrySetCanceled();
            } catch (Exception ex) {
                job.CompletionSource.TrySetException(ex);
            }
        }
    }

    /// <summary>
    /// Completes the queue's channel and waits for the background worker(s) to drain any already-queued work before returning.
    /// </summary>
    /// <returns>A task that completes once the worker(s) have finished.</returns>
    public async ValueTask DisposeAsync() {
        // Completing the writer lets ReadAllAsync end once the remaining items are drained, so
        // already-queued jobs still run. Running jobs are awaited, not cancelled.
        _channel.Writer.TryComplete();
        await Task.WhenAll(_workers).ConfigureAwait(false);
    }

    private sealed record QueuedJob(JobHandle Handle, Func<CancellationToken, Task<RetrieveJob>> Work, TaskCompletionSource<RetrieveJob> CompletionSource);
}
