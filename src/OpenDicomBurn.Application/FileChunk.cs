namespace OpenDicomBurn.Application;

/// <summary>One piece of a source file, with its place in the file.</summary>
public sealed class FileChunk
{
    public int Index { get; init; }
    public long Offset { get; init; }
    public byte[] Buffer { get; init; } = [];
    public int Length { get; init; }
    public string Sha256 { get; init; } = string.Empty;
}

/// <summary>
/// The remote side of a chunked upload. The caller hands an implementation in; each step answers
/// whether it succeeded.
/// </summary>
public interface ICloudChunkClient
{
    Task<bool> InitializeAsync(string remotePath, long totalBytes, CancellationToken cancellationToken);
    Task<bool> UploadChunkAsync(string remotePath, FileChunk chunk, CancellationToken cancellationToken);
    Task<bool> CommitAsync(string remotePath, CancellationToken cancellationToken);
    Task<bool> VerifyAsync(string remotePath, CancellationToken cancellationToken);
}
