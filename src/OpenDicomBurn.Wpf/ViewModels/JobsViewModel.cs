using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using OpenDicomBurn.Application;
using OpenDicomBurn.Domain;
using OpenDicomBurn.Domain.Jobs;

namespace OpenDicomBurn.Wpf.ViewModels;

/// <summary>
/// Backs the Jobs window. It holds one shared list of the retrieve jobs enqueued in this session
/// and offers ways to enqueue new ones: a plain retrieve, or a retrieve followed by a media export
/// (ISO image, USB copy or optical-disc burn). Each job's outcome is recorded to the job history
/// store.
/// </summary>
public sealed class JobsViewModel : ObservableObject
{
    private readonly RetrieveService _retrieveService;
    private readonly JobQueue _jobQueue;
    private readonly JobHistoryService _jobHistoryService;
    private readonly MediaExportService _mediaExportService;
    private readonly string _dateFormat;

    /// <summary>
    /// This class only inserts rows, always at index 0, so the newest job sits at the top of the
    /// grid.
    /// </summary>
    public ObservableCollection<JobRowViewModel> Jobs { get; } = new();

    /// <summary>
    /// dateFormat is passed on to every row this view model creates.
    /// </summary>
    public JobsViewModel(RetrieveService retrieveService, JobQueue jobQueue, JobHistoryService jobHistoryService, MediaExportService mediaExportService, string dateFormat = "yyyy-MM-dd")
    {
        _retrieveService = retrieveService;
        _jobQueue = jobQueue;
        _jobHistoryService = jobHistoryService;
        _mediaExportService = mediaExportService;
        _dateFormat = dateFormat;
    }

    /// <summary>
    /// Hands a retrieve for one study off to the shared queue. The new row is inserted at the
    /// top of the Jobs grid, and a background task waits for the job to settle before recording
    /// its outcome to the history store. The call does not wait for completion.
    /// <para>
    /// <paramref name="patientId"/> / <paramref name="patientName"/> / <paramref name="patientBirthDate"/>
    /// are optional identity values that are stored with the history record.
    /// </para>
    /// </summary>
    public void EnqueueRetrieve(PacsNode node, string nodeName, string studyInstanceUid, string? patientId = null, string? patientName = null, DateOnly? patientBirthDate = null)
    {
        // The tracking task is discarded, not awaited, so the caller returns as soon as the job is
        // queued.
        var (handle, row) = EnqueueRetrieveJob(node, nodeName, studyInstanceUid, patientId, patientName, patientBirthDate);
        Jobs.Insert(0, row);
        _ = TrackAndRecordAsync(row, handle, nodeName);
    }

    /// <summary>
    /// Hands one retrieve job per target off to the shared queue in the order given.
    /// The call does not wait for completion.
    /// </summary>
    public void EnqueueRetrieve(IReadOnlyList<RetrieveTarget> targets)
    {
        foreach (var target in targets)
        {
            // Each target gets its own row and its own tracking task, enqueued in list order.
            EnqueueRetrieve(target.Node, target.NodeName, target.StudyInstanceUid, target.PatientId, target.PatientName, target.PatientBirthDate);
        }
    }

    /// <summary>
    /// The "Download + Burn" action: retrieves the study through the shared queue and, once the
    /// retrieve completes, packs an ISO image at <paramref name="isoOutputPath"/>.
    /// The call does not wait for completion.
    /// </summary>
    public void EnqueueRetrieveAndBurnIso(PacsNode node, string nodeName, string studyInstanceUid, string isoOutputPath, string? patientId = null, string? patientName = null, DateOnly? patientBirthDate = null, string? playerFolderPath = null)
        => EnqueueRetrieveAndExport(node, nodeName, studyInstanceUid, isoOutputPath, MediaExportKind.Iso, patientId, patientName, patientBirthDate, playerFolderPath);

    /// <summary>
    /// Same chain as <see cref="EnqueueRetrieveAndBurnIso"/>, but copies the study to
    /// <paramref name="destinationDirectory"/> instead of packing an ISO image.
    /// The call does not wait for completion.
    /// </summary>
    public void EnqueueRetrieveAndCopyToUsb(PacsNode node, string nodeName, string studyInstanceUid, string destinationDirectory, string? patientId = null, string? patientName = null, DateOnly? patientBirthDate = null, string? playerFolderPath = null)
        => EnqueueRetrieveAndExport(node, nodeName, studyInstanceUid, destinationDirectory, MediaExportKind.UsbCopy, patientId, patientName, patientBirthDate, playerFolderPath);

    /// <summary>
    /// Same chain as <see cref="EnqueueRetrieveAndBurnIso"/>, but burns the study onto the disc
    /// in the recorder identified by <paramref name="recorderUniqueId"/>.
    /// The call does not wait for completion.
    /// </summary>
    public void EnqueueRetrieveAndBurnToDisc(PacsNode node, string nodeName, string studyInstanceUid, string recorderUniqueId, string? patientId = null, string? patientName = null, DateOnly? patientBirthDate = null, string? playerFolderPath = null)
        => EnqueueRetrieveAndExport(node, nodeName, studyInstanceUid, recorderUniqueId, MediaExportKind.OpticalDisc, patientId, patientName, patientBirthDate, playerFolderPath);

    /// <summary>
    /// Batch "Download + Burn": retrieves every target, then packs the studies that were
    /// retrieved successfully into ONE combined ISO at <paramref name="isoOutputPath"/>.
    /// Studies that fail to retrieve are left out; if none succeed, no ISO is produced.
    /// The call does not wait for completion.
    /// </summary>
    public void EnqueueRetrieveAndBurnIsoBatch(IReadOnlyList<RetrieveTarget> targets, string isoOutputPath, string? playerFolderPath = null)
        => EnqueueRetrieveAndExportBatch(targets, isoOutputPath, MediaExportKind.Iso, playerFolderPath);

    /// <summary>
    /// Batch "Download + Export to USB" - same combined stage as the ISO batch variant above,
    /// but copies the studies to a folder.
    /// </summary>
    public void EnqueueRetrieveAndCopyToUsbBatch(IReadOnlyList<RetrieveTarget> targets, string destinationDirectory, string? playerFolderPath = null)
        => EnqueueRetrieveAndExportBatch(targets, destinationDirectory, MediaExportKind.UsbCopy, playerFolderPath);

    /// <summary>
    /// Batch "Download + Burn to disc" - same combined stage as the ISO batch variant above,
    /// but burns the studies directly to an optical disc.
    /// </summary>
    public void EnqueueRetrieveAndBurnToDiscBatch(IReadOnlyList<RetrieveTarget> targets, string recorderUniqueId, string? playerFolderPath = null)
        => EnqueueRetrieveAndExportBatch(targets, recorderUniqueId, MediaExportKind.OpticalDisc, playerFolderPath);

    /// <summary>
    /// Batch variant of <see cref="EnqueueRetrieveAndExport"/>: enqueues every target's retrieve
    /// before waiting on any of them, then hands the rows to
    /// <see cref="TrackRecordAndExportBatchAsync"/>, which records each outcome and runs one
    /// export across all successfully retrieved studies.
    /// </summary>
    private void EnqueueRetrieveAndExportBatch(IReadOnlyList<RetrieveTarget> targets, string destinationPath, MediaExportKind exportKind, string? playerFolderPath = null)
    {
        // Enqueue every target's retrieve (and put its row into the grid) before any
        // waiting starts, so the shared queue can run them concurrently.
        var pending = new List<(JobRowViewModel Row, JobHandle Handle, string NodeName)>();
        // Each row is inserted at index 0, so the last target ends up at the top of the grid. An
        // empty list enqueues nothing, and the tracker then returns without exporting.
        foreach (var target in targets)
        {
            var (handle, row) = EnqueueRetrieveJob(target.Node, target.NodeName, target.StudyInstanceUid, target.PatientId, target.PatientName, target.PatientBirthDate);
            Jobs.Insert(0, row);
            pending.Add((row, handle, target.NodeName));
        }

        // Started without awaiting. It first waits on the retrieves enqueued above.
        _ = TrackRecordAndExportBatchAsync(pending, destinationPath, exportKind, playerFolderPath);
    }

    /// <summary>
    /// Shared by all three retrieve-plus-export variants: enqueues the retrieve on the shared
    /// queue immediately, then (in the background) replaces that row's status with the export's
    /// "in progress" label once the retrieve completes, runs the requested export and shows
    /// its outcome.
    /// </summary>
    private void EnqueueRetrieveAndExport(PacsNode node, string nodeName, string studyInstanceUid, string destinationPath, MediaExportKind exportKind, string? patientId, string? patientName, DateOnly? patientBirthDate, string? playerFolderPath)
    {
        var (handle, row) = EnqueueRetrieveJob(node, nodeName, studyInstanceUid, patientId, patientName, patientBirthDate);
        Jobs.Insert(0, row);
        _ = TrackRecordAndExportAsync(row, handle, nodeName, destinationPath, exportKind, playerFolderPath);
    }

    /// <summary>
    /// Creates the queue job and its grid row together. The row needs the handle, so it can only be
    /// built after Enqueue returns; until then the progress callback reaches the row through
    /// rowRef.
    /// </summary>
    private (JobHandle Handle, JobRowViewModel Row) EnqueueRetrieveJob(PacsNode node, string nodeName, string studyInstanceUid, string? patientId, string? patientName, DateOnly? patientBirthDate)
    {
        JobRowViewModel? rowRef = null;
        var handle = _jobQueue.Enqueue(ct =>
        {
            // Going through the shared queue (not a direct _retrieveService.RunAsync call)
            // keeps the number of concurrently running retrieves limited.
            var progress = new Progress<RetrieveProgress>(p => rowRef?.ReportProgress(p));
            return _retrieveService.RunAsync(node, studyInstanceUid, progress, ct);
        });

        var row = new JobRowViewModel(handle, nodeName, studyInstanceUid, patientId, patientName, patientBirthDate, _dateFormat);
        // From here on, progress reports reach this row.
        rowRef = row;
        return (handle, row);
    }

    /// <summary>
    /// Waits for the retrieve to settle and, if it ran to completion, records the job together
    /// with the node name and patient identity to the history store before returning it.
    /// Returns null when the job did not run to completion.
    /// </summary>
    private async Task<RetrieveJob?> TrackAndRecordAsync(JobRowViewModel row, JobHandle handle, string nodeName)
    {
        await row.TrackCompletionAsync();
        // Faulted or cancelled jobs are not recorded. Result is read only after this check, so
        // reading it never throws here.
        if (handle.Completion.Status != System.Threading.Tasks.TaskStatus.RanToCompletion) return null;

        var job = handle.Completion.Result;
        // Any task that ran to completion is recorded, whatever its State. Callers check State
        // themselves before exporting.
        await _jobHistoryService.RecordAsync(job, nodeName, row.PatientId, row.PatientName, row.PatientBirthDate);
        return job;
    }

    /// <summary>
    /// Shared tail of the <see cref="EnqueueRetrieveAndBurnIso"/>/<see cref="EnqueueRetrieveAndCopyToUsb"/>
    /// /<see cref="EnqueueRetrieveAndBurnToDisc"/> entry points: once the retrieve has completed,
    /// shows the export's in-progress label on the same row, runs the requested
    /// <see cref="MediaExportKind"/> through the <see cref="MediaExportService"/> and then shows
    /// the export's outcome, including the verified file count.
    /// </summary>
    private async Task TrackRecordAndExportAsync(JobRowViewModel row, JobHandle handle, string nodeName, string destinationPath, MediaExportKind exportKind, string? playerFolderPath = null)
    {
        var job = await TrackAndRecordAsync(row, handle, nodeName);
        // The export runs only when the retrieve both ran to completion and ended in
        // JobState.Completed. Otherwise the row keeps the retrieve's own status.
        if (job is null || job.State != JobState.Completed) return;

        var retrieveSummary = DescribeRetrieveOutcome(job);
        // Stay on this same grid entry instead of opening a second one for the export half.
        row.Status = $"{retrieveSummary} -> {InProgressText(exportKind)}";
        // Reports which phase the export is in; Progress<T> posts each report to the
        // captured SynchronizationContext.
        var phaseProgress = new Progress<string>(phase => row.Status = $"{retrieveSummary} -> {phase}");
        // Only the optical-disc export receives phaseProgress. ISO and USB runs keep the
        // in-progress label until the result replaces it.
        var burnResult = await RunExportAsync(exportKind, row.StudyInstanceUid, destinationPath, playerFolderPath, phaseProgress);

        // The file count is pluralized, e.g. 1 gives "(1 file)" and 3 gives "(3 files)".
        row.Status = burnResult.Success
            ? $"{retrieveSummary} -> Completed & verified ({burnResult.VerifiedFileCount} {Pluralizer.Pluralize(burnResult.VerifiedFileCount, "file","files")})."
            : $"{retrieveSummary} -> Export failed: {burnResult.ErrorMessage}";
    }

    /// <summary>
    /// Batch variant of <see cref="TrackRecordAndExportAsync"/>: waits for every target's own
    /// retrieve to settle (recording each one's history entry), collects the ones that
    /// completed together with their retrieve summary, shows the export's in-progress label on
    /// each of those rows, then runs the requested export ONCE over that whole list and applies
    /// its outcome to each of those rows.
    /// </summary>
    private async Task TrackRecordAndExportBatchAsync(List<(JobRowViewModel Row, JobHandle Handle, string NodeName)> rows, string destinationPath, MediaExportKind exportKind, string? playerFolderPath = null)
    {
        var completedStudyInstanceUids = new List<string>();
        // Keyed by study UID so the later loops can rebuild each completed row's status prefix.
        var retrieveSummaries = new Dictionary<string, string>();

        // Waiting in target order does not serialize the retrieves, because all of them were
        // already enqueued. It only fixes the order of the history records. The export still
        // cannot start until the slowest retrieve has settled.
        foreach (var (row, handle, nodeName) in rows)
        {
            var job = await TrackAndRecordAsync(row, handle, nodeName);
            if (job is not null && job.State == JobState.Completed)
            {
                completedStudyInstanceUids.Add(row.StudyInstanceUid);
                retrieveSummaries[row.StudyInstanceUid] = DescribeRetrieveOutcome(job);
            }
        }

        // With no completed retrieve there is no export and no status change. Rows whose retrieve
        // failed always keep their own status.
        if (completedStudyInstanceUids.Count == 0) return;

        foreach (var (row, _, _) in rows)
        {
            // Rows are matched to the completed set by study UID, not by position.
            if (completedStudyInstanceUids.Contains(row.StudyInstanceUid))
            {
                row.Status = $"{retrieveSummaries[row.StudyInstanceUid]} -> {InProgressBatchText(exportKind)}";
            }
        }

        // A batch's export stage is ONE shared operation covering every completed target,
        // so every one of those rows shows the same phase as the export moves on.
        var phaseProgress = new Progress<string>(phase =>
        {
            foreach (var (row, _, _) in rows)
            {
                if (completedStudyInstanceUids.Contains(row.StudyInstanceUid))
                    row.Status = $"{retrieveSummaries[row.StudyInstanceUid]} -> {phase}";
            }
        });

        // There is one run over all completed UIDs, and its success or failure is applied to every
        // one of those rows alike.
        var exportResult = await RunExportAsync(exportKind, completedStudyInstanceUids, destinationPath, playerFolderPath, phaseProgress);

        foreach (var (row, _, _) in rows)
        {
            if (completedStudyInstanceUids.Contains(row.StudyInstanceUid))
            {
                row.Status = exportResult.Success
                    // The count is the combined total across every study in the batch.
                    ? $"{retrieveSummaries[row.StudyInstanceUid]} -> Completed & verified ({exportResult.VerifiedFileCount} {Pluralizer.Pluralize(exportResult.VerifiedFileCount, "file", "files")} total)."
                    : $"{retrieveSummaries[row.StudyInstanceUid]} -> Export failed: {exportResult.ErrorMessage}";
            }
        }
    }

    /// <summary>
    /// The "retrieve complete" half of a row's status label - e.g. "Retrieved (3 images)".
    /// </summary>
    private static string DescribeRetrieveOutcome(RetrieveJob job)
        => $"Retrieved ({job.CompletedSubOperations} {Pluralizer.Pluralize(job.CompletedSubOperations, "image", "images")})";

    /// <summary>Runs the export implied by <paramref name="exportKind"/> against
    /// <paramref name="destinationPath"/> (the ISO output file path, the USB destination
    /// folder, or the recorder drive's unique ID respectively).</summary>
    private Task<DiscBurnResult> RunExportAsync(MediaExportKind exportKind, string studyInstanceUid, string destinationPath, string? playerFolderPath, IProgress<string>? phaseProgress)
        => exportKind switch
        {
            MediaExportKind.Iso => _mediaExportService.BurnIsoAsync(studyInstanceUid, destinationPath, playerFolderPath: playerFolderPath),
            MediaExportKind.UsbCopy => _mediaExportService.CopyToFolderAsync(studyInstanceUid, destinationPath, playerFolderPath: playerFolderPath),
            MediaExportKind.OpticalDisc => _mediaExportService.BurnToDiscAsync(studyInstanceUid, destinationPath, playerFolderPath: playerFolderPath, phaseProgress: phaseProgress),
            _ => throw new ArgumentOutOfRangeException(nameof(exportKind))
        };

    /// <summary>Batch variant of <see cref="RunExportAsync(MediaExportKind, string, string, string?, IProgress{string}?)"/>
    /// - one export run across every completed target's study UID, packed into the
    /// single destination.</summary>
    private Task<DiscBurnResult> RunExportAsync(MediaExportKind exportKind, IReadOnlyList<string> studyInstanceUids, string destinationPath, string? playerFolderPath, IProgress<string>? phaseProgress)
        => exportKind switch
        {
            MediaExportKind.Iso => _mediaExportService.BurnIsoAsync(studyInstanceUids, destinationPath, playerFolderPath: playerFolderPath),
            MediaExportKind.UsbCopy => _mediaExportService.CopyToFolderAsync(studyInstanceUids, destinationPath, playerFolderPath: playerFolderPath),
            MediaExportKind.OpticalDisc => _mediaExportService.BurnToDiscAsync(studyInstanceUids, destinationPath, playerFolderPath: playerFolderPath, phaseProgress: phaseProgress),
            _ => throw new ArgumentOutOfRangeException(nameof(exportKind))
        };

    /// <summary>The in-progress label per export kind, shown on a single study's row once its
    /// retrieve has completed.</summary>
    private static string InProgressText(MediaExportKind exportKind) => exportKind switch
    {
        MediaExportKind.Iso => "Building ISO...",
        MediaExportKind.UsbCopy => "Copying to USB...",
        MediaExportKind.OpticalDisc => "Preparing to burn...",
        _ => "Exporting..."
    };

    /// <summary>The in-progress label per export kind for a batch - unlike InProgressText above
    /// (one target's row) this is applied to every completed target's row, since the whole
    /// batch shares one export run.</summary>
    private static string InProgressBatchText(MediaExportKind exportKind) => exportKind switch
    {
        MediaExportKind.Iso => "Building combined ISO...",
        MediaExportKind.UsbCopy => "Copying to combined USB set...",
        MediaExportKind.OpticalDisc => "Preparing to burn combined disc...",
        _ => "Exporting..."
    };
}
