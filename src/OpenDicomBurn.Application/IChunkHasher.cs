namespace OpenDicomBurn.Application;

public interface IChunkHasher
{
    /// <summary>
    /// Takes a file path rather than a buffer.
    /// </summary>
    Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken);

    /// <summary>
    /// Hashes bytes already in memory, such as one chunk's buffer.
    /// </summary>
    string ComputeSha256(ReadOnlySpan<byte> data);
}
