/*
 * Declares looking up a study's instance file paths under a library root by UID.
 */
namespace OpenDicomBurn.Application.Abstractions;

public interface ILibraryStudyLocator
{
    Task<IReadOnlyList<string>> FindInstanceFilesAsync(
        string libraryStorageRoot,
        string studyInstanceUid,
        CancellationToken cancellationToken);
}
