using OpenDicomBurn.Application.Abstractions;

using OpenDicomBurn.Domain.Jobs;

namespace OpenDicomBurn.Application;

/// <summary>
/// Records and reads finished retrieve jobs (the "job history"), using the persistent <see cref="IJobHistoryRepository" />. A job is recorded once when
/// it reaches a terminal state - successfully, failed, or cancelled - not when it first enqueues or while still running, so this holds a permanent log of
/// every past job and its outcome.
/// </summary>
public sealed class JobHistoryService {
    private readonly IJobHistoryRepository _repository;

    /// <summary>
    /// Initializes a new instance of the <see cref="JobHistoryService" /> class.
    /// </summary>
    /// <param name="repository">The job history store.</param>
    public JobHistoryService(IJobHistoryRepository repository) {
        _repository = repository;
    }

    /// <summary>
    /// Records a finished retrieve job (its final snapshot), plus the pacs node's display name.
    /// </summary>
    /// <param name="job">The job's final snapshot.</param>
    /// <param name="nodeName">The pacs node's display name (as last known to the caller).</param>
    /// <param name="patientId">The enriched patient ID (from the library), if known.</param>
    /// <param name="patientName">The enriched patient name (from the library), if known.</param>
    /// <param name="patientBirthDate">The enriched patient birth date (from the library), if known.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>A task completing once the history row is saved.</returns>
    public Task RecordAsync(RetrieveJob job, string nodeName, string? patientId = null, string? patientName = null, DateOnly? patientBirthDate = null, CancellationToken cancellationToken = default) {
        // Study UIDs are flattened into a single comma-separated string, so two UIDs become "a,
        // b". Patient details are stored only as the caller passes them, and unknown values stay
        // null.
        return _repository.SaveAsync(new JobRecord(job.Id, job.PacsNodeId, nodeName, string.Join(", ", job.StudyInstanceUids), job.State, job.StartedAt, job.CompletedAt, job.CompletedSubOperations, job.FailedSubOperations, job.ErrorText, patientId, patientName, patientBirthDate), cancellationToken);
    }

    /// <summary>
    /// Returns every recorded job, newest first.
    /// </summary>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The job history, newest first (empty if nothing has ever been recorded).</returns>
    public Task<IReadOnlyList<JobRecord>> GetAllAsync(CancellationToken cancellationToken = default) {
        return _repository.GetAllAsync(cancellationToken);
    }
}
