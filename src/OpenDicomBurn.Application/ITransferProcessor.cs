/*
 * Declares the upload step that consumes a job's chunks and reports progress through a writer.
 */
using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Application;

public interface ITransferProcessor
{
    Task<TransferResult> ProcessAsync(
        TransferJob job,
        IAsyncEnumerable<FileChunk> chunks,
        TransferProgressWriter progress,
        CancellationToken cancellationToken);
}
