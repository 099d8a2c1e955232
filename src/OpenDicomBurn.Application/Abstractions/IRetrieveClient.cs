/*
 * Declares two ways of pulling one study from a PACS node into a staging directory. MoveAsync and
 * GetAsync share one signature, both take an optional progress sink, and both return a
 * RetrieveOutcome.
 */
using OpenDicomBurn.Domain;
using OpenDicomBurn.Domain.Jobs;

namespace OpenDicomBurn.Application.Abstractions;

public interface IRetrieveClient
{
    Task<RetrieveOutcome> MoveAsync(
        PacsNode node,
        string studyInstanceUid,
        string stagingDirectory,
        IProgress<RetrieveProgress>? progress,
        CancellationToken cancellationToken);

    Task<RetrieveOutcome> GetAsync(
        PacsNode node,
        string studyInstanceUid,
        string stagingDirectory,
        IProgress<RetrieveProgress>? progress,
        CancellationToken cancellationToken);
}
