/*
 * Declares building a media set from DICOM file paths under an output root, optionally transcoding
 * to Explicit VR Little Endian.
 */
using OpenDicomBurn.Domain.Jobs;

namespace OpenDicomBurn.Application.Abstractions;

public interface IMediaSetBuilder
{
    Task<MediaSetResult> BuildAsync(
        IReadOnlyList<string> sourceDicomFilePaths,
        string outputRoot,
        bool transcodeToExplicitVrLittleEndian,
        CancellationToken cancellationToken);
}
