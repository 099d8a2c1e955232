/*
 * Finds every .dcm file stored for one study. It walks the library two folder levels deep, first
 * patient folders and then study folders. A study folder matches when its name ends with an
 * underscore followed by PathSanitizer.ShortHash of the study UID, called with length argument 8.
 * Files from all matching study folders are combined, so a study stored under more than one
 * patient folder returns all its copies.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain.Storage;

namespace OpenDicomBurn.Infrastructure.Dicom;

public sealed class LibraryStudyLocator : ILibraryStudyLocator
{
    public Task<IReadOnlyList<string>> FindInstanceFilesAsync(
        string libraryStorageRoot,
        string studyInstanceUid,
        CancellationToken cancellationToken)
    {
        if (!Directory.Exists(libraryStorageRoot))
        {
            return Task.FromResult<IReadOnlyList<string>>(System.Array.Empty<string>());
        }

        string hashSuffix = "_" + PathSanitizer.ShortHash(studyInstanceUid, 8);
        List<string> matches = new();
        foreach (string patientDirectory in Directory.EnumerateDirectories(libraryStorageRoot))
        {
            foreach (string studyDirectory in Directory.EnumerateDirectories(patientDirectory))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The suffix comparison is ordinal and case-sensitive.
                if (Path.GetFileName(studyDirectory).EndsWith(hashSuffix, System.StringComparison.Ordinal))
                {
                    // AllDirectories pulls in the .dcm files from every series subfolder beneath
                    // the study folder.
                    matches.AddRange(Directory.EnumerateFiles(studyDirectory, "*.dcm", SearchOption.AllDirectories));
                }
            }
        }

        return Task.FromResult<IReadOnlyList<string>>(matches);
    }
}
