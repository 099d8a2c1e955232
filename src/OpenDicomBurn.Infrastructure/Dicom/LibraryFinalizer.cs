/*
 * Moves staged .dcm files into the library tree. Each file is opened, and its patient, study,
 * series and instance attributes are handed to LibraryPathBuilder to choose a destination path.
 * Files are copied with overwrite, so a re-staged instance replaces the library copy. The staging
 * directory is deleted only after every file has been copied, and the returned count is the number
 * of files copied.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FellowOakDicom;
using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain.Storage;

namespace OpenDicomBurn.Infrastructure.Dicom;

public sealed class LibraryFinalizer : ILibraryFinalizer
{
    public Task<int> FinalizeAsync(string stagingDirectory, string libraryStorageRoot, CancellationToken cancellationToken)
    {
        // A missing staging directory means nothing was received, so it reports zero moved instead
        // of failing.
        if (!Directory.Exists(stagingDirectory))
        {
            return Task.FromResult(0);
        }

        int moved = 0;
        // Only .dcm files directly in the staging directory are taken; subfolders are not
        // searched.
        string[] stagedFiles = Directory.GetFiles(stagingDirectory, "*.dcm");
        foreach (string stagedFile in stagedFiles)
        {
            // A cancellation here, or a file that fails to open or copy, ends the method before
            // the delete below, so the staging directory survives.
            cancellationToken.ThrowIfCancellationRequested();
            DicomFile file = DicomFile.Open(stagedFile);
            DicomDataset dataset = file.Dataset;
            string destination = LibraryPathBuilder.BuildInstancePath(
                libraryStorageRoot,
                dataset.GetSingleValueOrDefault(DicomTag.PatientID, string.Empty),
                dataset.GetSingleValueOrDefault(DicomTag.PatientName, string.Empty),
                dataset.GetSingleValueOrDefault(DicomTag.StudyInstanceUID, string.Empty),
                TryParseDate(dataset.GetSingleValueOrDefault(DicomTag.StudyDate, string.Empty)),
                dataset.GetSingleValueOrDefault<string>(DicomTag.SeriesNumber, null),
                dataset.GetSingleValueOrDefault(DicomTag.Modality, string.Empty),
                dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, string.Empty));

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(stagedFile, destination, overwrite: true);
            moved++;
        }

        // The delete is recursive and removes everything left in staging, including any non-.dcm
        // files.
        Directory.Delete(stagingDirectory, true);
        return Task.FromResult(moved);
    }

    private static DateOnly? TryParseDate(string value)
    {
        return DateOnly.TryParseExact(value, "yyyyMMdd", out DateOnly parsed) ? parsed : null;
    }
}
