using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain;
using OpenDicomBurn.Domain.Jobs;
using OpenDicomBurn.Domain.Storage;

namespace OpenDicomBurn.Application;

/// <summary>
/// Coordinates a complete retrieval for a single study: it creates a <see cref="RetrieveJob"/>,
/// walks it through the job state machine, drives the C-MOVE / C-GET fallback strategy, and
/// finalizes the staged instances into the library, reporting free-space issues and
/// cancellation back on the returned job.
///
/// Does NOT itself touch the network or the clock directly — those concerns live
/// behind <see cref="IRetrieveClient"/>, <see cref="ILibraryFinalizer"/>, and
/// <see cref="IClock"/>, keeping this class deterministic and unit-testable.
/// </summary>
public sealed class RetrieveService
{
    private readonly IRetrieveClient _retrieveClient;
    private readonly ILibraryFinalizer _libraryFinalizer;
    private readonly IClock _clock;
    private readonly string _libraryStorageRoot;
    private readonly Func<string, bool> _isFreeSpaceBelowWarningThreshold;
    private readonly ILogger<RetrieveService> _logger;

    /// <summary>
    /// Defensive backstop timeout for a single retrieve (never leave a job hanging). This
    /// guarantees a retrieve cannot stall indefinitely if the underlying layers stop ticking — it
    /// converts a hung move/get into a deterministic cancellation that runs the normal error path.
    /// The deadline is reset on every progress tick (see <see cref="TimeoutResettingProgress"/>), so
    /// it bounds a <em>stall</em> rather than the total retrieve duration — a large but actively
    /// progressing C-GET will never be timed out. Overridable via the constructor for testing.
    /// </summary>
    private static readonly TimeSpan DefaultOverallTimeout = TimeSpan.FromMinutes(5);

    private readonly TimeSpan _overallTimeout;

    /// <param name="retrieveClient">DICOM move/get client.</param>
    /// <param name="libraryFinalizer">Lifts staged instances into the library layout.</param>
    /// <param name="clock">Clock abstraction, used rather than <see cref="DateTimeOffset.UtcNow"/>
    /// directly so time-dependent behaviour stays deterministic under test.</param>
    /// <param name="libraryStorageRoot">Root directory of the library storage location; used both
    /// for the staging subdirectory and as the free-space check target.</param>
    /// <param name="isFreeSpaceBelowWarningThreshold">Seam over
    /// <see cref="FreeSpaceChecker.IsBelowWarningThreshold(string, long)"/>; defaults to the real
    /// check (1 GiB threshold).</param>
    /// <param name="logger">Optional logger; defaults to a null logger.</param>
    /// <param name="overallTimeout">Defensive backstop for the whole retrieve, so it can never hang
    /// past this; defaults to five minutes. The deadline is reset on each progress tick, so it
    /// bounds a stall rather than the total duration (tests inject a small value to exercise the
    /// timeout path).</param>
    public RetrieveService(
        IRetrieveClient retrieveClient,
        ILibraryFinalizer libraryFinalizer,
        IClock clock,
        string libraryStorageRoot,
        Func<string, bool>? isFreeSpaceBelowWarningThreshold = null,
        ILogger<RetrieveService>? logger = null,
        TimeSpan? overallTimeout = null)
    {
        _retrieveClient = retrieveClient;
        _libraryFinalizer = libraryFinalizer;
        _clock = clock;
        _libraryStorageRoot = libraryStorageRoot;
        _isFreeSpaceBelowWarningThreshold = isFreeSpaceBelowWarningThreshold
            ?? (path => FreeSpaceChecker.IsBelowWarningThreshold(path, 1024L * 1024 * 1024));
        _logger = logger ?? NullLogger<RetrieveService>.Instance;
        _overallTimeout = overallTimeout ?? DefaultOverallTimeout;
    }

    /// <summary>
    /// Runs the retrieve workflow for one study and returns the resulting <see cref="RetrieveJob"/>,
    /// whose <see cref="RetrieveJob.State"/> reflects the outcome: <see cref="JobState.Completed"/>,
    /// <see cref="JobState.Failed"/> (with <see cref="RetrieveJob.ErrorText"/> populated), or
    /// <see cref="JobState.Cancelled"/>.
    ///
    /// Never throws for expected failure modes (PACS fault, low disk, cancellation) — those land on
    /// the returned job.
    /// </summary>
    public async Task<RetrieveJob> RunAsync(
        PacsNode node,
        string studyInstanceUid,
        IProgress<RetrieveProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Step 1: create the job record. Pending → Running is the minimum observable lifecycle.
        var job = new RetrieveJob
        {
            Id = Guid.NewGuid(),
            PacsNodeId = node.Id,
            StudyInstanceUids = [studyInstanceUid],
        };

        // An example staging path is <root>/_incomplete/<32 hex digits>; the "N" format drops the
        // hyphens from the Guid. Each job gets its own directory, so concurrent jobs never share
        // staged files.
        var stagingDirectory = Path.Combine(_libraryStorageRoot, "_incomplete", job.Id.ToString("N"));

        _logger.LogInformation(
            "Retrieve job {JobId} started against node {NodeId} for study {StudyInstanceUid}.",
            job.Id, node.Id, studyInstanceUid);

        // Overall timeout backstop — a defensive ceiling that guarantees a
        // retrieve can never hang indefinitely even if the underlying DICOM client stops bounding
        // itself.
        //
        // This ceiling is a TIME-SINCE-LAST-PROGRESS deadline rather than a wall-clock stopwatch:
        // a C-GET against a very large study writes data continuously for a long time, and a
        // fixed-at-start wall-clock deadline would cancel it mid-flight even while it is healthily
        // writing. So the deadline is reset to the full _overallTimeout on every progress tick
        // (see TimeoutResettingProgress).
        var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        CancellationToken effectiveToken;
        TimeoutResettingProgress effectiveProgress;
        try
        {
            // This is armed before the free-space check, but that check is synchronous, so in
            // practice the budget only limits the move/get and the finalize steps.
            timeoutCts.CancelAfter(_overallTimeout);
            effectiveToken = timeoutCts.Token;

            // Wrap the caller's progress callback so EVERY progress tick (which fires continuously
            // during a large, actively-progressing C-MOVE/C-GET) re-arms the timeout, so this
            // deadline measures time since the last tick rather than a wall-clock stopwatch
            // started at job creation.
            effectiveProgress = new TimeoutResettingProgress(timeoutCts, _overallTimeout, progress);

            // Step 2: pre-retrieve free-space gate. A job that can't even be admitted is
            // still "failed" from the caller's perspective — Cancelled is reserved for explicit
            // cancellation, not preflight failures.
            job.TransitionTo(JobState.Running, _clock.UtcNow);

            if (_isFreeSpaceBelowWarningThreshold(_libraryStorageRoot))
            {
                job.TransitionTo(
                    JobState.Failed,
                    _clock.UtcNow,
                    "Insufficient free space at the library storage location (below 1 GiB). Free up space and retry.");

                _logger.LogWarning("Retrieve job {JobId} failed: insufficient free space.", job.Id);
                return job;
            }

            // Step 3: retrieving. Strategy swap (C-MOVE → C-GET) happens on a failed move outcome
            // before the verifying transition, so a C-MOVE failure never leaves the job stuck
            // mid-transition while the fallback runs.
            job.TransitionTo(JobState.Retrieving, _clock.UtcNow);

            var outcome = await _retrieveClient
                .MoveAsync(node, studyInstanceUid, stagingDirectory, effectiveProgress, effectiveToken)
                .ConfigureAwait(false);

            var usedFallback = false;
            // The fallback runs only when the node prefers C-MOVE. A node set to another mode gets
            // a single attempt, and its failure is reported without a prefix.
            if (!outcome.Success && node.PreferredRetrieve == RetrieveMode.CMove)
            {
                usedFallback = true;
                // GetAsync reuses the same staging directory and token as the move. Whatever the
                // move partly staged is still present, and the stall budget carries on from the
                // last tick.
                outcome = await _retrieveClient
                    .GetAsync(node, studyInstanceUid, stagingDirectory, effectiveProgress, effectiveToken)
                    .ConfigureAwait(false);
            }

            // Only completed and failed counts come from the outcome; the other two values are
            // always passed as zero.
            job.UpdateProgress(outcome.CompletedInstances, 0, outcome.FailedInstances, 0);

            if (!outcome.Success)
            {
                // Prepend the C-MOVE→C-GET swap context onto a C-GET failure so a fallback retry is
                // distinguishable from a plain failure in the logs; a plain (non-fallback) failure is
                // surfaced unchanged.
                var prefix = usedFallback ? "C-MOVE then C-GET fallback both failed: " : string.Empty;
                // For example, a fallback failure reads "C-MOVE then C-GET fallback both failed:
                // <reason from C-GET>". The reason from C-MOVE is discarded.
                job.TransitionTo(JobState.Failed, _clock.UtcNow, prefix + outcome.FailureReason);
                _logger.LogWarning("Retrieve job {JobId} failed: {Reason}", job.Id, job.ErrorText);
                return job;
            }

            // Step 4: verifying → finalize (integrity before completion). A verification failure is
            // reported as a failure on the job.
            job.TransitionTo(JobState.Verifying, _clock.UtcNow);

            // Finalize runs only after a successful outcome, and it shares the stall token.
            // Because finalize reports no progress, it must finish within one _overallTimeout
            // window.
            await _libraryFinalizer
                .FinalizeAsync(stagingDirectory, _libraryStorageRoot, effectiveToken)
                .ConfigureAwait(false);

            // Step 5: completed. If the C-GET fallback was used, record a note saying so —
            // Completed is the success path, not an error path, so the text is explicitly
            // annotated as a fallback note to stay distinguishable from a real terminal error reason.
            job.TransitionTo(
                JobState.Completed,
                _clock.UtcNow,
                usedFallback ? "Completed via C-GET fallback." : null);

            _logger.LogInformation(
                "Retrieve job {JobId} completed with {CompletedInstances} instance(s).",
                job.Id, job.CompletedSubOperations);

            return job;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Our own linked timeout token fired, not the caller's — treat this as a failure, not a
            // user cancellation, so the result distinguishes a PACS/network stall from a deliberate
            // cancel. Checked before the general OperationCanceledException handler because the
            // timeout-driven catch needs precedence (and to not be mistaken for user cancellation).
            job.TransitionTo(
                JobState.Failed,
                _clock.UtcNow,
                $"Retrieve timed out after {_overallTimeout.TotalMinutes:0} minute(s). The PACS may be unreachable or unresponsive.");

            _logger.LogWarning(
                "Retrieve job {JobId} timed out after {TimeoutMinutes} minute(s).",
                job.Id, _overallTimeout.TotalMinutes);

            return job;
        }
        catch (OperationCanceledException)
        {
            job.TransitionTo(JobState.Cancelled, _clock.UtcNow);

            _logger.LogInformation("Retrieve job {JobId} cancelled.", job.Id);

            return job;
        }
        catch (Exception ex)
        {
            // Covers FinalizeAsync faults (verification failure, low disk at the
            // destination) and any non-cancellation fault that escaped the move/get
            // attempts without being folded into the outcome. The staged data is left in place
            // so the user can inspect it before retrying.
            job.TransitionTo(JobState.Failed, _clock.UtcNow, ex.Message);

            _logger.LogWarning(
                "Retrieve job {JobId} failed with an unexpected exception: {Error}",
                job.Id, ex.Message);

            return job;
        }
        finally
        {
            // Disposing here can race with a late progress tick on another thread.
            // TimeoutResettingProgress.Report tolerates that race.
            timeoutCts.Dispose();
        }
    }

    /// <summary>
    /// A decorator over the caller's <see cref="IProgress{RetrieveProgress}"/> that re-arms the
    /// overall retrieve timeout on every progress report before forwarding the tick unchanged.
    ///
    /// This converts the timeout from a fixed wall-clock deadline (started when the move/get was
    /// issued) into a time-since-last-progress deadline: every healthy tick pushes the deadline out
    /// again, while a genuine stall (no new progress) lets it expire and cancels the retrieve.
    /// Reporting must never throw (IProgress contract), so a CTS already disposed by a
    /// near-simultaneous teardown is swallowed rather than surfaced.
    /// </summary>
    private sealed class TimeoutResettingProgress : IProgress<RetrieveProgress>
    {
        private readonly CancellationTokenSource _timeoutCts;
        private readonly TimeSpan _timeout;
        private readonly IProgress<RetrieveProgress>? _inner;

        public TimeoutResettingProgress(
            CancellationTokenSource timeoutCts,
            TimeSpan timeout,
            IProgress<RetrieveProgress>? inner)
        {
            _timeoutCts = timeoutCts;
            _timeout = timeout;
            _inner = inner;
        }

        public void Report(RetrieveProgress value)
        {
            try
            {
                // CancelAfter on a source that has already been cancelled has no effect, so a tick
                // that arrives after the timeout fired cannot revive the retrieve.
                _timeoutCts.CancelAfter(_timeout);
            }
            catch (ObjectDisposedException)
            {
                // Ignored: the retrieve is tearing down (normal completion/cancel/timeout) while a
                // late progress tick arrived. Progress reporting must be best-effort and never fail
                // the retrieve.
            }

            // Forwarding happens even if the re-arm failed, so the caller still sees late ticks.
            _inner?.Report(value);
        }
    }
}
