namespace OpenDicomBurn.Domain;

/// <summary>
/// One file to upload in chunks to a remote package path. Existence and size are read from the
/// source file itself.
/// </summary>
public sealed class TransferJob
{
    public required string SourcePath { get; init; }
    public required string RemotePackagePath { get; init; }
    public int ChunkSizeBytes { get; init; } = 4 * 1024 * 1024;
    public int MaxStandardUploadSizeMegabytes { get; init; } = 100;

    public long MaxStandardUploadSizeBytes => MaxStandardUploadSizeMegabytes * 1024L * 1024L;

    public bool SourceExists => File.Exists(SourcePath);

    /// <summary>The source file's length, or 0 when it does not exist.</summary>
    public long TotalBytes => SourceExists ? new FileInfo(SourcePath).Length : 0;
}

public sealed class TransferResult
{
    public bool Success { get; init; }
    public string StatusMessage { get; init; } = string.Empty;
}

public enum TransferOperation
{
    Upload,
    Commit,
    Verify,
}

/// <summary>One progress report of a transfer; CurrentChunkIndex is set only for chunk uploads.</summary>
public sealed class TransferProgress
{
    public TransferOperation Operation { get; init; }
    public long CompletedBytes { get; init; }
    public long TotalBytes { get; init; }
    public int? CurrentChunkIndex { get; init; }
    public double SpeedBytesPerSecond { get; init; }
}
