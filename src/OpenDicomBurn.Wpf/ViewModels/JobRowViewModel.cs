/*
 * Tracks one retrieve job as an observable row that holds fixed patient and study details plus
 * status text, a progress percentage and an active flag. The constructor stores the job handle.
 * Progress reports update the percentage and status while the job runs. TrackCompletionAsync
 * awaits the handle's completion to set the final status, and the Cancel command forwards to the
 * handle.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OpenDicomBurn.Application;
using OpenDicomBurn.Domain.Jobs;

namespace OpenDicomBurn.Wpf.ViewModels;

public sealed partial class JobRowViewModel : ObservableObject
{
    private readonly JobHandle handle;

    public JobRowViewModel(
        JobHandle handle,
        string nodeName,
        string studyInstanceUid,
        string? patientId = null,
        string? patientName = null,
        DateOnly? patientBirthDate = null,
        string dateFormat = "yyyy-MM-dd")
    {
        this.handle = handle;
        NodeName = nodeName;
        StudyInstanceUid = studyInstanceUid;
        PatientId = patientId;
        PatientName = patientName;
        PatientBirthDate = patientBirthDate;
        // The birth date is formatted once here, and a null date gives null text; for example,
        // 2001-03-04 with the default format gives "2001-03-04".
        PatientBirthDateText = patientBirthDate?.ToString(dateFormat);
    }

    public string NodeName { get; }
    public string StudyInstanceUid { get; }
    public string? PatientId { get; }
    public string? PatientName { get; }
    public DateOnly? PatientBirthDate { get; }
    public string? PatientBirthDateText { get; }

    [ObservableProperty]
    private string status = "Queued";

    [ObservableProperty]
    private double progressPercent;

    [ObservableProperty]
    private bool isActive = true;

    [RelayCommand]
    private void Cancel() => handle.Cancel();

    public void ReportProgress(RetrieveProgress progress)
    {
        // Progress arrives on the thread pool and can run after the job has finished; such a late
        // report must not overwrite the final status.
        if (handle.Completion.IsCompleted)
        {
            return;
        }

        int total = progress.Completed + progress.Remaining;
        // The percentage is completed over completed plus remaining, clamped to 0..100, and a zero
        // total gives 0 so there is no division by zero; for example, 3 completed and 1 remaining
        // gives 75.
        ProgressPercent = total > 0 ? Math.Clamp(progress.Completed * 100d / total, 0, 100) : 0;
        string failed = progress.Failed > 0 ? $", {progress.Failed} failed" : string.Empty;
        Status = total > 0
            ? $"Transferring {progress.Completed}/{total} {Pluralizer.Pluralize(total, "image", "images")} ({ProgressPercent:0}%){failed}"
            : "Transferring...";
    }

    public async Task TrackCompletionAsync()
    {
        // This is set before awaiting, and progress reports replace it until the completion task
        // finishes.
        Status = "Running";

        try
        {
            RetrieveJob final = await handle.Completion;
            Status = final.State switch
            {
                JobState.Completed => $"Completed ({final.CompletedSubOperations} {Pluralizer.Pluralize(final.CompletedSubOperations, "image", "images")})",
                JobState.Failed => "Failed: " + final.ErrorText,
                JobState.Cancelled => "Cancelled",
                _ => final.State.ToString()
            };
            if (final.State == JobState.Completed)
            {
                // Only a completed job is forced to 100; a failed or cancelled job keeps the last
                // reported percentage.
                ProgressPercent = 100;
            }
        }
        catch (OperationCanceledException)
        {
            Status = "Cancelled";
        }
        catch (Exception ex)
        {
            Status = "Error: " + ex.Message;
        }
        finally
        {
            // This is cleared on every outcome, including a thrown exception.
            IsActive = false;
        }
    }
}
