using OpenDicomBurn.Domain.Jobs;

namespace OpenDicomBurn.Application;

/// <summary>
/// Tracks a single enqueued job (e.g. a retrieve) for its whole lifetime: it exposes a cancellation handle that reaches the running work, and a
/// <see cref="Completion" /> task that resolves to the job's final snapshot once it has finished (successfully, failed, or cancelled).
/// </summary>
public sealed class JobHandle {
    /// <summary>
    /// The source is never disposed; it lives as long as the handle does.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    /// <summary>
    /// Gets this job handle's Id value.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    /// Gets the task that resolves to the tracked job's final snapshot once the job has finished (set by <see cref="JobQueue" /> on enqueue).
    /// </summary>
    public Task<RetrieveJob> Completion { get; internal set; } = null!;

    /// <summary>
    /// This is the token that JobQueue passes to the work and registers completion-cancel on, so
    /// Cancel reaches both the running work and the Completion task.
    /// </summary>
    internal CancellationToken CancellationToken => _cancellationTokenSource.Token;

    internal bool IsCancellationRequested => _cancellationTokenSource.IsCancellationRequested;

    /// <summary>
    /// Requests cancellation of the job's underlying work.
    /// </summary>
    public void Cancel() {
        // Cancel can be called more than once; a later call has no further effect. Calling it
        // after the job has finished leaves Completion unchanged, because the queue only uses the
        // TrySet methods.
        _cancellationTokenSource.Cancel();
    }
}
