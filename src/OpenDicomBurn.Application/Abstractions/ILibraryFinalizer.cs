/*
 * Declares finalizing a staging directory into a library storage root, yielding an integer.
 */
namespace OpenDicomBurn.Application.Abstractions;

public interface ILibraryFinalizer
{
    Task<int> FinalizeAsync(
        string stagingDirectory,
        string libraryStorageRoot,
        CancellationToken cancellationToken);
}
