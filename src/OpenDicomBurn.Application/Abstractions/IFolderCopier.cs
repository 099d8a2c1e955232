/*
 * Declares copying a source directory to a destination, reporting through DiscBurnResult like
 * burners.
 */
using OpenDicomBurn.Domain.Jobs;

namespace OpenDicomBurn.Application.Abstractions;

public interface IFolderCopier
{
    Task<DiscBurnResult> CopyAsync(
        string sourceDirectory,
        string destinationDirectory,
        CancellationToken cancellationToken);
}
