/*
 * Declares downloading from a URI into temporary storage, returning a string.
 */
namespace OpenDicomBurn.Application.Abstractions;

public interface IUpdateDownloader
{
    Task<string> DownloadToTempAsync(Uri downloadUrl, CancellationToken cancellationToken = default);
}
