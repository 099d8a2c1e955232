/*
 * Declares how a transfer job's source file is split into chunks.
 */
namespace OpenDicomBurn.Application;

public interface IFileChunker
{
    IAsyncEnumerable<FileChunk> CreateChunksAsync(
        OpenDicomBurn.Domain.TransferJob job,
        CancellationToken cancellationToken);
}
