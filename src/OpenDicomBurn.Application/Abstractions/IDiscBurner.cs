/*
 * Declares burning a source directory to an output path, yielding a DiscBurnResult.
 */
using OpenDicomBurn.Domain.Jobs;

namespace OpenDicomBurn.Application.Abstractions;

public interface IDiscBurner
{
    Task<DiscBurnResult> BurnAsync(
        string sourceDirectory,
        string outputPath,
        CancellationToken cancellationToken);
}
