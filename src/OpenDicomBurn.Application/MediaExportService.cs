using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using OpenDicomBurn.Application.Abstractions;

using OpenDicomBurn.Domain.Jobs;

namespace OpenDicomBurn.Application;

/// <summary>
/// Exports one or more studies already in the library to an ISO image, a folder, or optical media: the studies' files are staged through the
/// <see cref="IMediaSetBuilder" /> (optionally together with a chosen player's files), then handed to the injected export seam (an ISO writer, a
/// folder copier, or a direct optical burner) without re-implementing any of this flow.
/// </summary>
public sealed class MediaExportService {
    private readonly ILibraryStudyLocator _studyLocator;
    private readonly IMediaSetBuilder _mediaSetBuilder;
    private readonly IDiscBurner _discBurner;
    private readonly IFolderCopier _folderCopier;
    private readonly IOpticalBurner? _opticalBurner;
    private readonly string _libraryStorageRoot;
    private readonly ILogger<MediaExportService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="MediaExportService" /> class.
    /// </summary>
    /// <param name="studyLocator">Locates a study's files in the library.</param>
    /// <param name="mediaSetBuilder">Stages and finishes the composite set for burning.</param>
    /// <param name="discBurner">The ISO image write seam (an ISO output file).</param>
    /// <param name="folderCopier">The "copy files to a folder" seam.</param>
    /// <param name="libraryStorageRoot">The resolved root of the on-disk instance-file library.</param>
    /// <param name="logger">Optional logger; defaults to a no-op.</param>
    /// <param name="opticalBurner">
    /// The optional direct-to-drive optical burn seam; <c>null</c> when the host can't do direct optical burn - <see cref="BurnToDiscAsync(string, string, CancellationToken, string?, IProgress{string}?)" />
    /// reports that as a failed result.
    /// </param>
    public MediaExportService(ILibraryStudyLocator studyLocator, IMediaSetBuilder mediaSetBuilder, IDiscBurner discBurner, IFolderCopier folderCopier, string libraryStorageRoot, ILogger<MediaExportService>? logger = null, IOpticalBurner? opticalBurner = null) {
        _studyLocator = studyLocator;
        _mediaSetBuilder = mediaSetBuilder;
        _discBurner = discBurner;
        _folderCopier = folderCopier;
        _libraryStorageRoot = libraryStorageRoot;
        _logger = logger ?? NullLogger<MediaExportService>.Instance;
        _opticalBurner = opticalBurner;
    }

    /// <summary>
    /// Burns a single study's files (optionally together with a chosen player's viewer/launcher files) to an ISO image file.
    /// </summary>
    /// <param name="studyInstanceUid">The study's Study Instance UID.</param>
    /// <param name="isoOutputPath">The path for the produced ISO image.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <param name="playerFolderPath">
    /// The path of the chosen player's folder (copied onto the same "disc" with the studies), or <c>null</c> for no player (the default - burn just the
    /// study).
    /// </param>
    /// <returns>A <see cref="DiscBurnResult" /> recording success/failure and how many files were verified.</returns>
    public Task<DiscBurnResult> BurnIsoAsync(string studyInstanceUid, string isoOutputPath, CancellationToken cancellationToken = default, string? playerFolderPath = null) {
        return BurnIsoAsync([studyInstanceUid], isoOutputPath, cancellationToken, playerFolderPath);
    }

    /// <summary>
    /// Copies a single study's files (optionally together with a chosen player's viewer/launcher files) to a destination folder.
    /// </summary>
    /// <param name="studyInstanceUid">The study's Study Instance UID.</param>
    /// <param name="destinationDirectory">The destination folder for the copy.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <param name="playerFolderPath">
    /// The path of the chosen player's folder (copied onto the same "disc" with the studies), or <c>null</c> for no player (the default - copy just the
    /// study).
    /// </param>
    /// <returns>A <see cref="DiscBurnResult" /> recording success/failure and how many files were copied.</returns>
    public Task<DiscBurnResult> CopyToFolderAsync(string studyInstanceUid, string destinationDirectory, CancellationToken cancellationToken = default, string? playerFolderPath = null) {
        return CopyToFolderAsync([studyInstanceUid], destinationDirectory, cancellationToken, playerFolderPath);
    }

    /// <summary>
    /// Burns a single study's files (optionally together with a chosen player's viewer/launcher files) to a real optical disc in the given recorder.
    /// </summary>
    /// <param name="studyInstanceUid">The study's Study Instance UID.</param>
    /// <param name="recorderUniqueId">The selected recorder's unique id.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <param name="playerFolderPath">
    /// The path of the chosen player's folder (copied onto the same "disc" with the studies), or <c>null</c> for no player (the default - burn just the
    /// study).
    /// </param>
    /// <param name="phaseProgress">
    /// Optional coarse sub-phase progress text (e.g. staging, burning, reading back for validation).
    /// </param>
    /// <returns>A <see cref="DiscBurnResult" /> recording success/failure and how many files were verified.</returns>
    public Task<DiscBurnResult> BurnToDiscAsync(string studyInstanceUid, string recorderUniqueId, CancellationToken cancellationToken = default, string? playerFolderPath = null, IProgress<string>? phaseProgress = null) {
        return BurnToDiscAsync([studyInstanceUid], recorderUniqueId, cancellationToken, playerFolderPath, phaseProgress);
    }

    /// <summary>
    /// Burns every instance file for each of the given studies (optionally together with a chosen player's viewer/launcher files) to an ISO image file.
    /// </summary>
    /// <param name="studyInstanceUids">The Study Instance UIDs to burn (one study, or several - a multi-study queued export).</param>
    /// <param name="isoOutputPath">The path for the produced ISO image.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <param name="playerFolderPath">
    /// The path of the chosen player's folder (copied onto the same "disc" with the studies), or <c>null</c> for no player (the default - burn just the
    /// studies).
    /// </param>
    /// <returns>A <see cref="DiscBurnResult" /> recording success/failure and how many files were verified.</returns>
    public Task<DiscBurnResult> BurnIsoAsync(IReadOnlyList<string> studyInstanceUids, string isoOutputPath, CancellationToken cancellationToken = default, string? playerFolderPath = null) {
        // All three export targets share one staging flow and differ only in the delegate that
        // consumes the staging folder.
        return StageThenAsync(studyInstanceUids, (staging) => _discBurner.BurnAsync(staging, isoOutputPath, cancellationToken), cancellationToken, playerFolderPath);
    }

    /// <summary>
    /// Copies every instance file for each of the given studies (optionally together with a chosen player's viewer/launcher files) to a destination
    /// folder.
    /// </summary>
    /// <param name="studyInstanceUids">The Study Instance UIDs to copy (one study, or several - a multi-study queued export).</param>
    /// <param name="destinationDirectory">The destination folder for the copy.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <param name="playerFolderPath">
    /// The path of the chosen player's folder (copied onto the same "disc" with the studies), or <c>null</c> for no player (the default - copy just the
    /// studies).
    /// </param>
    /// <returns>A <see cref="DiscBurnResult" /> recording success/failure and how many files were copied.</returns>
    public Task<DiscBurnResult> CopyToFolderAsync(IReadOnlyList<string> studyInstanceUids, string destinationDirectory, CancellationToken cancellationToken = default, string? playerFolderPath = null) {
        return StageThenAsync(studyInstanceUids, (staging) => _folderCopier.CopyAsync(staging, destinationDirectory, cancellationToken), cancellationToken, playerFolderPath);
    }

    /// <summary>
    /// Burns every instance file for each of the given studies (optionally together with a chosen player's viewer/launcher files) to a real optical disc
    /// in the given recorder.
    /// </summary>
    /// <param name="studyInstanceUids">The Study Instance UIDs to burn (one study, or several - a multi-study queued export).</param>
    /// <param name="recorderUniqueId">The selected recorder's unique id.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <param name="playerFolderPath">
    /// The path of the chosen player's folder (copied onto the same "disc" with the studies), or <c>null</c> for no player (the default - burn just the
    /// studies).
    /// </param>
    /// <param name="phaseProgress">
    /// Optional coarse sub-phase progress text (e.g. staging, burning, reading back for validation).
    /// </param>
    /// <returns>A <see cref="DiscBurnResult" /> recording success/failure and how many files were verified.</returns>
    public Task<DiscBurnResult> BurnToDiscAsync(IReadOnlyList<string> studyInstanceUids, string recorderUniqueId, CancellationToken cancellationToken = default, string? playerFolderPath = null, IProgress<string>? phaseProgress = null) {
        // A missing optical burner is only reported after staging has run, so the studies are
        // still located and staged before the failure is returned.
        return StageThenAsync(studyInstanceUids, (staging) => _opticalBurner is null
            ? Task.FromResult(DiscBurnResult.Failed("No optical burner is configured on this installation.", 0))
            : _opticalBurner.BurnToDiscAsync(staging, recorderUniqueId, cancellationToken, phaseProgress), cancellationToken, playerFolderPath, phaseProgress);
    }

    private async Task<DiscBurnResult> StageThenAsync(IReadOnlyList<string> studyInstanceUids, Func<string, Task<DiscBurnResult>> exportAsync, CancellationToken cancellationToken, string? playerFolderPath = null, IProgress<string>? phaseProgress = null) {
        IReadOnlyList<string> sourceFiles;
        // With one UID the locator result is used directly; with several, files are appended in
        // UID order. Duplicate UIDs add their files twice.
        if (studyInstanceUids.Count == 1) {
            sourceFiles = await _studyLocator.FindInstanceFilesAsync(_libraryStorageRoot, studyInstanceUids[0], cancellationToken).ConfigureAwait(false);
        } else {
            var merged = new List<string>();
            foreach (string studyInstanceUid in studyInstanceUids) {
                merged.AddRange(await _studyLocator.FindInstanceFilesAsync(_libraryStorageRoot, studyInstanceUid, cancellationToken).ConfigureAwait(false));
            }
            sourceFiles = merged;
        }

        // An empty study list also ends here, with the plural message, because no files are found.
        if (sourceFiles.Count == 0) {
            _logger.LogWarning("Media export for {StudyCount} study/studies found no files in the library.", studyInstanceUids.Count);
            return DiscBurnResult.Failed(studyInstanceUids.Count == 1
                ? "No files found in the library for this study. Retrieve it first."
                : "No files found in the library for the selected studies. Retrieve them first.", 0);
        }

        // A fresh GUID folder under the temp path keeps concurrent exports from sharing or
        // clobbering each other's staging.
        string stagingDirectory = Path.Combine(Path.GetTempPath(), "OpenDicomBurnMediaStaging", Guid.NewGuid().ToString("N"));
        try {
            phaseProgress?.Report($"Preparing {sourceFiles.Count} {(sourceFiles.Count == 1 ? "file" : "files")}...");
            // Every instance on the medium is transcoded to Explicit VR Little Endian, whether or
            // not a player folder is given.
            await _mediaSetBuilder.BuildAsync(sourceFiles, stagingDirectory, transcodeToExplicitVrLittleEndian: true, cancellationToken).ConfigureAwait(false);

            // A player path that does not exist is silently skipped, so the export succeeds
            // without a viewer rather than failing.
            if (!string.IsNullOrEmpty(playerFolderPath) && Directory.Exists(playerFolderPath)) {
                // Player files are copied after the set is built, so a player file with the same
                // relative path as a staged file overwrites it.
                await CopyPlayerFilesAsync(playerFolderPath, stagingDirectory, cancellationToken).ConfigureAwait(false);
            }

            // The exporter must finish reading the staging folder before returning, because the
            // finally block deletes it straight afterwards.
            DiscBurnResult result = await exportAsync(stagingDirectory).ConfigureAwait(false);
            if (result.Success) {
                _logger.LogInformation("Media export completed for {StudyCount} study/studies: {VerifiedFileCount} file(s) verified.", studyInstanceUids.Count, result.VerifiedFileCount);
            } else {
                _logger.LogWarning("Media export failed for {StudyCount} study/studies: {Reason}", studyInstanceUids.Count, result.ErrorMessage);
            }

            return result;
        } finally {
            if (Directory.Exists(stagingDirectory)) {
                Directory.Delete(stagingDirectory, recursive: true);
            }
        }
    }

    /// <summary>
    /// The player folder's contents, not the folder itself, land at the staging root, so the
    /// player's files end up at the top level of the output.
    /// </summary>
    private static async Task CopyPlayerFilesAsync(string playerFolderPath, string stagingDirectory, CancellationToken cancellationToken) {
        foreach (string sourceDirectory in Directory.GetDirectories(playerFolderPath, "*", SearchOption.AllDirectories)) {
            cancellationToken.ThrowIfCancellationRequested();
            string relative = Path.GetRelativePath(playerFolderPath, sourceDirectory);
            Directory.CreateDirectory(Path.Combine(stagingDirectory, relative));
        }

        foreach (string sourceFile in Directory.GetFiles(playerFolderPath, "*", SearchOption.AllDirectories)) {
            cancellationToken.ThrowIfCancellationRequested();
            string relative = Path.GetRelativePath(playerFolderPath, sourceFile);
            string destinationFile = Path.Combine(stagingDirectory, relative);

            Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)!);

            await using Stream sourceStream = File.OpenRead(sourceFile);
            await using Stream destinationStream = File.Create(destinationFile);
            await sourceStream.CopyToAsync(destinationStream, cancellationToken).ConfigureAwait(false);
        }
    }
}
