/*
 * Computes SHA-256 digests as uppercase hex, and drives a chunked upload of one job through a
 * cloud chunk client. The upload reports zero progress, then initializes the remote package. It
 * uploads each chunk in the order the sequence yields them, reporting a running byte total after
 * each. It then commits and verifies, writing a progress record after each of those two steps. A
 * failed initialize, chunk upload or commit returns a failed result at once; a failed verify still
 * writes its progress record before the failed result is returned.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Application;

/// <summary>
/// Hashes a whole file from disk, or bytes in memory, and returns SHA-256 as uppercase hex: 64
/// characters for the 32-byte digest.
/// </summary>
public sealed class ChunkHasher : IChunkHasher
{
    public async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        using var sha = SHA256.Create();
        var stream = File.OpenRead(path);
        // The stream is disposed when the method ends, and only that disposal await skips resuming
        // on the captured context.
        await using ConfiguredAsyncDisposable configuredStream = stream.ConfigureAwait(false);
        var hash = await sha.ComputeHashAsync(stream, cancellationToken);
        return Convert.ToHexString(hash);
    }

    public string ComputeSha256(ReadOnlySpan<byte> data) => Convert.ToHexString(SHA256.HashData(data));
}
public sealed class TransferProcessor(ICloudChunkClient client) : ITransferProcessor
{
    public async Task<TransferResult> ProcessAsync(
        TransferJob job,
        IAsyncEnumerable<FileChunk> chunks,
        TransferProgressWriter progress,
        CancellationToken cancellationToken)
    {
        await progress.WriteAsync(new TransferProgress
        {
            Operation = TransferOperation.Upload,
            CompletedBytes = 0,
            TotalBytes = job.TotalBytes
        }, cancellationToken);

        // A false result returns before the await foreach starts, so the chunk sequence is never
        // enumerated and a lazy source such as FileChunker never opens the file.
        bool initialized = await client.InitializeAsync(job.RemotePackagePath, job.TotalBytes, cancellationToken);
        if (!initialized)
        {
            return new TransferResult { Success = false, StatusMessage = "Initialize failed." };
        }

        long completed = 0;

        // WithCancellation hands the token to the enumerator, where FileChunker receives it
        // through its EnumeratorCancellation parameter.
        await foreach (FileChunk chunk in chunks.WithCancellation(cancellationToken))
        {
            bool uploaded = await client.UploadChunkAsync(job.RemotePackagePath, chunk, cancellationToken);
            if (!uploaded)
            {
                // The first failed chunk ends the run: later chunks are not read, commit is not
                // attempted, and no progress record is written for the failure.
                return new TransferResult { Success = false, StatusMessage = $"Chunk {chunk.Index} failed." };
            }

            // Each chunk adds its Length, so chunks of 4, 4 and 2 MB report 4, 8 and then 10 MB
            // completed.
            completed += chunk.Length;

            await progress.WriteAsync(new TransferProgress
            {
                Operation = TransferOperation.Upload,
                CompletedBytes = completed,
                TotalBytes = job.TotalBytes,
                CurrentChunkIndex = chunk.Index
            }, cancellationToken);
        }

        bool committed = await client.CommitAsync(job.RemotePackagePath, cancellationToken);

        if (!committed)
        {
            return new TransferResult { Success = false, StatusMessage = "Commit failed." };
        }
        await progress.WriteAsync(new TransferProgress
        {
            Operation = TransferOperation.Commit,
            CompletedBytes = job.TotalBytes,
            TotalBytes = job.TotalBytes,
            SpeedBytesPerSecond = 0
        }, cancellationToken);

        bool verified = await client.VerifyAsync(job.RemotePackagePath, cancellationToken);
        
        await progress.WriteAsync(new TransferProgress
        {
            Operation = TransferOperation.Verify,
            CompletedBytes = job.TotalBytes,
            TotalBytes = job.TotalBytes,
            SpeedBytesPerSecond = 0
        }, cancellationToken);

        // Committed is always true here, so the outcome depends on verified alone, and "Verify
        // failed." appears only when verification returned false.
        return new TransferResult
        {
            Success = committed && verified,
            StatusMessage = committed && verified ? "Completed." : "Verify failed."
        };
    }
}
