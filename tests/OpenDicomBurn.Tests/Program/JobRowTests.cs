/*
 * Checks that a job row keeps its final "Cancelled" status and 0 % when a progress report arrives
 * after TrackCompletionAsync has seen the job end.
 */
using OpenDicomBurn.Application;
using OpenDicomBurn.Domain.Jobs;
using OpenDicomBurn.Wpf.ViewModels;
using Xunit;

namespace OpenDicomBurn.Tests.Program;

public sealed class JobRowTests
{
    [Fact]
    public async Task A_progress_report_arriving_after_the_job_finished_keeps_the_final_status()
    {
        await using var queue = new JobQueue(1);
        // The job returns already Cancelled, so it finishes as soon as the queue runs it.
        var handle = queue.Enqueue(_ =>
        {
            var job = new RetrieveJob();
            job.TransitionTo(JobState.Cancelled, DateTimeOffset.UtcNow);
            return Task.FromResult(job);
        });
        var row = new JobRowViewModel(handle, "node", "1.2");

        await row.TrackCompletionAsync();
        row.ReportProgress(new RetrieveProgress(1, 0, 0, 0));

        Assert.Equal(("Cancelled", 0d), (row.Status, row.ProgressPercent));
    }
}
