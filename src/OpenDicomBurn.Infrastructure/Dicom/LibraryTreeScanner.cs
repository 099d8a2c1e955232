/*
 * Rebuilds a patient, study and series tree of the library by walking its folders three levels
 * deep. DICOM attributes are read only from the first .dcm file listed in each series folder.
 * Folder names are never parsed; patient and study identity come from the first series opened
 * inside each folder. Series folders without .dcm files are dropped, then studies left without
 * series, then patients left without studies. A top-level folder named _incomplete is skipped.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FellowOakDicom;
using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain.Storage;

namespace OpenDicomBurn.Infrastructure.Dicom;

public sealed class LibraryTreeScanner : ILibraryTreeScanner
{
    public async Task<IReadOnlyList<LibraryPatientNode>> ScanAsync(string libraryStorageRoot, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(libraryStorageRoot))
        {
            return System.Array.Empty<LibraryPatientNode>();
        }

        List<LibraryPatientNode> patients = new();
        foreach (string patientDirectory in Directory.EnumerateDirectories(libraryStorageRoot))
        {
            // The _incomplete check ignores case, so a folder named "_Incomplete" is skipped too.
            if (string.Equals(Path.GetFileName(patientDirectory), "_incomplete", System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            List<LibraryStudyNode> studies = new();
            // These are shared by every study in the patient folder and set only once, from the
            // first series file opened anywhere under it.
            string? patientId = null;
            string? patientName = null;
            foreach (string studyDirectory in Directory.EnumerateDirectories(patientDirectory))
            {
                cancellationToken.ThrowIfCancellationRequested();
                List<LibrarySeriesNode> series = new();
                string? studyUid = null;
                System.DateOnly? studyDate = null;
                foreach (string seriesDirectory in Directory.EnumerateDirectories(studyDirectory))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The instance count reported for a series is the number of .dcm files
                    // directly in its folder.
                    string[] instanceFiles = Directory.GetFiles(seriesDirectory, "*.dcm");
                    if (instanceFiles.Length == 0)
                    {
                        continue;
                    }

                    // Only one file per series is opened, whichever the file system lists first,
                    // so files inside a folder that disagree with it go unnoticed.
                    DicomFile file = await DicomFile.OpenAsync(instanceFiles[0]).ConfigureAwait(false);
                    DicomDataset dataset = file.Dataset;
                    // ??= only tests for null, so an empty string read from the first file sticks
                    // and is never replaced by later series.
                    patientId ??= dataset.GetSingleValueOrDefault(DicomTag.PatientID, string.Empty);
                    patientName ??= dataset.GetSingleValueOrDefault(DicomTag.PatientName, string.Empty);
                    studyUid ??= dataset.GetSingleValueOrDefault(DicomTag.StudyInstanceUID, string.Empty);
                    // An unparsable date stays null, so a later series in the same study can still
                    // supply it.
                    studyDate ??= TryParseDate(dataset.GetSingleValueOrDefault(DicomTag.StudyDate, string.Empty));

                    series.Add(new LibrarySeriesNode(
                        dataset.GetSingleValueOrDefault(DicomTag.SeriesNumber, string.Empty),
                        dataset.GetSingleValueOrDefault(DicomTag.Modality, string.Empty),
                        instanceFiles.Length,
                        seriesDirectory));
                }

                if (series.Count == 0)
                {
                    continue;
                }

                studies.Add(new LibraryStudyNode(studyUid ?? string.Empty, studyDate, studyDirectory, series));
            }

            if (studies.Count > 0)
            {
                patients.Add(new LibraryPatientNode(
                    patientId ?? string.Empty,
                    patientName ?? string.Empty,
                    patientDirectory,
                    studies));
            }
        }

        return patients;
    }

    private static System.DateOnly? TryParseDate(string value)
    {
        return System.DateOnly.TryParseExact(value, "yyyyMMdd", out System.DateOnly parsed) ? parsed : null;
    }
}
