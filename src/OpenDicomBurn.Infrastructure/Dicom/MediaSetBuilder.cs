/*
 * Writes a set of source DICOM files into an output folder laid out for removable media, with a
 * DICOMDIR at its root. Each file is opened, optionally transcoded to Explicit VR Little Endian,
 * and saved at a path chosen by MediaLayoutBuilder. It is then added to the directory under that
 * relative path. Distinct patient, study and series counts are collected along the way and
 * returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FellowOakDicom;
using FellowOakDicom.Imaging.Codec;
using FellowOakDicom.Media;
using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain.Jobs;
using OpenDicomBurn.Domain.Storage;

namespace OpenDicomBurn.Infrastructure.Dicom;

public sealed class MediaSetBuilder : IMediaSetBuilder
{
    public MediaSetBuilder()
    {
        // fo-dicom setup runs before any file is opened or transcoded.
        DicomEnvironment.EnsureInitialized();
    }

    public async Task<MediaSetResult> BuildAsync(
        IReadOnlyList<string> sourceDicomFilePaths,
        string outputRoot,
        bool transcodeToExplicitVrLittleEndian,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(outputRoot);
        DicomDirectory directory = new(true) { FileSetID = "OPENDICOMBURN" };
        // One layout instance serves the whole build, so every path it chooses comes from the same
        // layout.
        MediaLayoutBuilder layout = new();
        HashSet<string> patientIds = new();
        HashSet<string> studyKeys = new();
        HashSet<string> seriesKeys = new();

        foreach (string source in sourceDicomFilePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            DicomFile file = await DicomFile.OpenAsync(source).ConfigureAwait(false);

            // Transcoding happens only when requested and only when the file is not already in the
            // target syntax.
            if (transcodeToExplicitVrLittleEndian &&
                file.Dataset.InternalTransferSyntax != DicomTransferSyntax.ExplicitVRLittleEndian)
            {
                DicomTranscoder transcoder = new(
                    file.Dataset.InternalTransferSyntax,
                    DicomTransferSyntax.ExplicitVRLittleEndian);
                file = transcoder.Transcode(file);
            }

            DicomDataset dataset = file.Dataset;
            string patientId = dataset.GetSingleValueOrDefault(DicomTag.PatientID, string.Empty);
            string studyUid = dataset.GetSingleValueOrDefault(DicomTag.StudyInstanceUID, string.Empty);
            string seriesUid = dataset.GetSingleValueOrDefault(DicomTag.SeriesInstanceUID, string.Empty);
            string sopInstance = dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, string.Empty);

            patientIds.Add(patientId);
            // Keys are composite, so the same study UID under two patient IDs counts as two
            // studies; empty UIDs still count as a key.
            studyKeys.Add(patientId + "|" + studyUid);
            seriesKeys.Add(patientId + "|" + studyUid + "|" + seriesUid);

            MediaFileLocation location = layout.Locate(patientId, studyUid, seriesUid, sopInstance);
            string destinationPath = Path.Combine(outputRoot, Path.Combine(location.PathSegments));
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            await file.SaveAsync(destinationPath).ConfigureAwait(false);

            // The DICOMDIR reference is always joined with backslashes, while the file on disk
            // uses the platform's path separator.
            string relativePath = string.Join('\\', location.PathSegments);
            directory.AddFile(file, relativePath);
        }

        string directoryPath = Path.Combine(outputRoot, "DICOMDIR");
        // The DICOMDIR is written only after the loop, so a failure partway through leaves saved
        // files with no directory.
        await directory.SaveAsync(directoryPath).ConfigureAwait(false);

        // The final count is the number of input paths, without removing duplicates.
        return new MediaSetResult(patientIds.Count, studyKeys.Count, seriesKeys.Count, sourceDicomFilePaths.Count);
    }
}
