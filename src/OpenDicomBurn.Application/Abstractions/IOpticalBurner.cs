/*
 * Declares burning a directory to the recorder with a given unique ID, with optional phase-text
 * progress.
 */
using OpenDicomBurn.Domain.Jobs;

namespace OpenDicomBurn.Application.Abstractions;

public interface IOpticalBurner
{
    Task<DiscBurnResult> BurnToDiscAsync(string sourceDirectory, string recorderUniqueId, CancellationToken cancellationToken, IProgress<string>? phaseProgress = null);
}
