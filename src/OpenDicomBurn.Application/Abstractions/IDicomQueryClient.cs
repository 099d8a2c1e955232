/*
 * Declares the query side of talking to a PACS node. Study lookups filtered by criteria and series
 * lookups within one study both stream results asynchronously, and an echo call reports
 * reachability within a caller-given timeout.
 */
using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Application.Abstractions;

public interface IDicomQueryClient
{
    IAsyncEnumerable<StudyRecord> FindStudiesAsync(
        PacsNode node,
        QueryCriteria criteria,
        CancellationToken cancellationToken);

    IAsyncEnumerable<SeriesRecord> FindSeriesAsync(
        PacsNode node,
        string studyInstanceUid,
        CancellationToken cancellationToken);

    Task<EchoResult> EchoAsync(
        PacsNode node,
        TimeSpan timeout,
        CancellationToken cancellationToken);
}
