/*
 * Reads the job's source file front to back and lazily yields chunks of at most ChunkSizeBytes,
 * each with its own buffer, index, offset and SHA-256 hex. The file opens only when enumeration
 * starts and closes when it ends or is abandoned.
 */
using System.Runtime.CompilerServices;
using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Application;

public sealed class FileChunker(IChunkHasher hasher) : IFileChunker
{
    public async IAsyncEnumerable<FileChunk> CreateChunksAsync(
        TransferJob job,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        int chunkIndex = 0;
        long offset = 0;

        await using var stream = new FileStream(
            job.SourcePath,
            new FileStreamOptions
            {
                Access = FileAccess.Read,
                Mode = FileMode.Open,
                Share = FileShare.Read,
                Options = FileOptions.Asynchronous | FileOptions.SequentialScan
            });

        // An empty file yields no chunks.
        while (offset < stream.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The last chunk takes the remainder; a 10 MB file with 4 MB chunks gives 4, 4 and 2
            // MB.
            int length = (int)Math.Min(job.ChunkSizeBytes, stream.Length - offset);
            byte[] buffer = new byte[length];

            await stream.ReadExactlyAsync(buffer, 0, length, cancellationToken);

            string sha256 = hasher.ComputeSha256(buffer);

            yield return new FileChunk
            {
                Index = chunkIndex,
                Offset = offset,
                Buffer = buffer,
                Length = length,
                Sha256 = sha256
            };

            chunkIndex++;
            offset += length;
        }
    }
}
