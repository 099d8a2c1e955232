namespace OpenDicomBurn.Domain.Jobs;

public enum JobState
{
    Pending,
    Running,
    Retrieving,
    Verifying,
    Completed,
    Failed,
    Cancelled,
}

/// <summary>
/// A retrieve job and its state machine: Pending → Running → Retrieving → Verifying → Completed,
/// and Failed or Cancelled from any state that is not final. Any other transition throws.
/// </summary>
public sealed class RetrieveJob
{
    public Guid Id { get; init; }
    public Guid PacsNodeId { get; init; }
    public IReadOnlyList<string> StudyInstanceUids { get; init; } = [];
    public JobState State { get; private set; } = JobState.Pending;
    public DateTimeOffset? StartedAt { get; private set; }
    public DateTimeOffset? CompletedAt { get; private set; }
    public int CompletedSubOperations { get; private set; }
    public int RemainingSubOperations { get; private set; }
    public int FailedSubOperations { get; private set; }
    public int WarningSubOperations { get; private set; }
    public string? ErrorText { get; private set; }

    public bool IsFinal => State is JobState.Completed or JobState.Failed or JobState.Cancelled;

    public void TransitionTo(JobState next, DateTimeOffset at, string? text = null)
    {
        bool allowed = !IsFinal && (next is JobState.Failed or JobState.Cancelled || (State, next) switch
        {
            (JobState.Pending, JobState.Running) => true,
            (JobState.Running, JobState.Retrieving) => true,
            (JobState.Retrieving, JobState.Verifying) => true,
            (JobState.Verifying, JobState.Completed) => true,
            _ => false,
        });
        if (!allowed)
        {
            throw new InvalidOperationException($"A job cannot go from {State} to {next}.");
        }

        State = next;
        if (next == JobState.Running)
        {
            StartedAt = at;
        }

        if (IsFinal)
        {
            CompletedAt = at;
        }

        ErrorText = text;
    }

    public void UpdateProgress(int completed, int remaining, int failed, int warnings)
    {
        CompletedSubOperations = completed;
        RemainingSubOperations = remaining;
        FailedSubOperations = failed;
        WarningSubOperations = warnings;
    }
}

/// <summary>A finished job as the history stores it.</summary>
public sealed record JobRecord(
    Guid Id,
    Guid PacsNodeId,
    string NodeName,
    string StudyInstanceUids,
    JobState State,
    DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt,
    int CompletedSubOperations,
    int FailedSubOperations,
    string? ErrorText,
    string? PatientId,
    string? PatientName,
    DateOnly? PatientBirthDate);

/// <summary>What a C-MOVE or C-GET achieved.</summary>
public sealed record RetrieveOutcome(bool Success, int CompletedInstances, int FailedInstances, string? FailureReason)
{
    public static RetrieveOutcome Ok(int completed) => new(true, completed, 0, null);

    public static RetrieveOutcome Failed(string reason, int completed, int failed) => new(false, completed, failed, reason);
}

/// <summary>Sub-operation counts from a pending or final retrieve response.</summary>
public sealed record RetrieveProgress(int Completed, int Remaining, int Failed, int Warnings);

/// <summary>The outcome of an export: how many files were verified, or why it failed.</summary>
public sealed record DiscBurnResult(bool Success, int VerifiedFileCount, string? ErrorMessage)
{
    public static DiscBurnResult Ok(int verifiedFileCount) => new(true, verifiedFileCount, null);

    public static DiscBurnResult Failed(string errorMessage, int verifiedFileCount = 0) => new(false, verifiedFileCount, errorMessage);
}

/// <summary>How many distinct patients, studies and series a media set holds, and its instance count.</summary>
public sealed record MediaSetResult(int PatientCount, int StudyCount, int SeriesCount, int InstanceCount);
