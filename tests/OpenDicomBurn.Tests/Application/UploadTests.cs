/*
 * Tests the upload pipeline. UploadValidator checks the source file, FileChunker turns it into
 * hashed chunks given as an async stream, and TransferProcessor sends those chunks through a chunk
 * client, then commits and verifies while writing progress to a channel. A recording client stores
 * each call as text, so the exact call order, chunk offsets and bytes can be compared, and it can
 * fail one chosen chunk.
 */
using System.Security.Cryptography;
using OpenDicomBurn.Application;
using OpenDicomBurn.Domain;
using Xunit;

namespace OpenDicomBurn.Tests.Application;

public sealed class UploadTests
{
    private sealed class RecordingChunkClient : ICloudChunkClient
    {
        public List<string> Calls { get; } = new();
        /// <summary>
        /// -1 matches no chunk because indices start at 0, so by default every chunk succeeds.
        /// </summary>
        public int FailChunkIndex { get; init; } = -1;

        public Task<bool> InitializeAsync(string remotePath, long totalBytes, CancellationToken cancellationToken)
        {
            Calls.Add($"init {remotePath} {totalBytes}");
            return Task.FromResult(true);
        }

        public Task<bool> UploadChunkAsync(string remotePath, FileChunk chunk, CancellationToken cancellationToken)
        {
            // Chunk bytes are recorded as hex, so a short last chunk shows exactly which bytes it
            // carried.
            Calls.Add($"chunk {chunk.Index}@{chunk.Offset}:{Convert.ToHexString(chunk.Buffer)}");
            // Each chunk carries the hash of its own bytes, not the whole file's.
            Assert.Equal(Convert.ToHexString(SHA256.HashData(chunk.Buffer)), chunk.Sha256);
            return Task.FromResult(chunk.Index != FailChunkIndex);
        }

        public Task<bool> CommitAsync(string remotePath, CancellationToken cancellationToken)
        {
            Calls.Add("commit");
            return Task.FromResult(true);
        }

        public Task<bool> VerifyAsync(string remotePath, CancellationToken cancellationToken)
        {
            Calls.Add("verify");
            return Task.FromResult(true);
        }
    }

    [Fact]
    public void Validator_lists_every_problem_of_a_missing_or_empty_file()
    {
        using var temp = new TempFolder();
        string empty = temp.Combine("empty.bin");
        File.WriteAllBytes(empty, []);
        var validator = new UploadValidator();

        var emptyResult = validator.Validate(new TransferJob { SourcePath = empty, RemotePackagePath = "r" }, allowLargeFile: false);
        var missingResult = validator.Validate(new TransferJob { SourcePath = temp.Combine("none.bin"), RemotePackagePath = "r" }, allowLargeFile: false);

        Assert.Equal(["File is empty."], emptyResult.Errors);
        // A missing file is reported as both missing and empty, in that order.
        Assert.Equal(["Source path does not exist.", "File is empty."], missingResult.Errors);
    }

    private static async Task<(TransferResult Result, List<TransferProgress> Progress)> UploadAsync(TransferJob job, ICloudChunkClient client)
    {
        var channel = new TransferProgressChannel();
        var writer = new TransferProgressWriter(channel.Channel.Writer);
        var chunker = new FileChunker(new ChunkHasher());
        // The chunk stream is handed over unread; ProcessAsync enumerates it while sending.
        var result = await new TransferProcessor(client).ProcessAsync(job, chunker.CreateChunksAsync(job, CancellationToken.None), writer, CancellationToken.None);
        // Completing the writer lets ReadAllAsync below finish once the reports are drained;
        // without it the loop would wait forever. Reading only after processing means every report
        // had to stay in the channel meanwhile.
        writer.Complete();
        var progress = new List<TransferProgress>();
        await foreach (var report in channel.Channel.Reader.ReadAllAsync())
        {
            progress.Add(report);
        }

        return (result, progress);
    }

    [Fact]
    public async Task Chunked_upload_reports_progress_then_commits_and_verifies()
    {
        using var temp = new TempFolder();
        string source = temp.Combine("ten.bin");
        File.WriteAllBytes(source, [0, 1, 2, 3, 4, 5, 6, 7, 8, 9]);
        var job = new TransferJob { SourcePath = source, RemotePackagePath = "pkg/ten.bin", ChunkSizeBytes = 4 };
        Assert.True(new UploadValidator().Validate(job, allowLargeFile: false).IsValid);
        var client = new RecordingChunkClient();

        var (result, progress) = await UploadAsync(job, client);

        Assert.True(result.Success, result.StatusMessage);
        // Ten bytes in 4-byte chunks give offsets 0, 4 and 8, and the last chunk holds only 08 09.
        Assert.Equal(["init pkg/ten.bin 10", "chunk 0@0:00010203", "chunk 1@4:04050607", "chunk 2@8:0809", "commit", "verify"], client.Calls);
        // One Upload report comes before the first chunk and one after each chunk (0, 4, 8, 10),
        // then one each for commit and verify at the full 10 bytes.
        Assert.Equal(
            ["Upload 0", "Upload 4", "Upload 8", "Upload 10", "Commit 10", "Verify 10"],
            progress.Select(p => $"{p.Operation} {p.CompletedBytes}"));
    }

    [Fact]
    public async Task A_failed_chunk_ends_the_run_before_commit()
    {
        using var temp = new TempFolder();
        string source = temp.Combine("ten.bin");
        File.WriteAllBytes(source, new byte[10]);
        var client = new RecordingChunkClient { FailChunkIndex = 1 };

        // Chunk 1, at offset 4, is refused, so the run returns that chunk's failure and never
        // commits.
        var (result, _) = await UploadAsync(new TransferJob { SourcePath = source, RemotePackagePath = "p", ChunkSizeBytes = 4 }, client);

        Assert.False(result.Success);
        Assert.Equal("Chunk 1 failed.", result.StatusMessage);
        Assert.DoesNotContain("commit", client.Calls);
    }
}
