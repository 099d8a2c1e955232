/*
 * Declares scanning a library storage root into a list of patient nodes.
 */
using OpenDicomBurn.Domain.Storage;

namespace OpenDicomBurn.Application.Abstractions;

public interface ILibraryTreeScanner
{
    Task<IReadOnlyList<LibraryPatientNode>> ScanAsync(
        string libraryStorageRoot,
        CancellationToken cancellationToken);
}
