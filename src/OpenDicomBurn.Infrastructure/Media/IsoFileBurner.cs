using DiscUtils.Iso9660;
using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain.Jobs;
using System.Security.Cryptography;

namespace OpenDicomBurn.Infrastructure.Media;

/// <summary>
/// Burns with no real writer: it packs the studies into an ISO 9660 file and then
/// proves the file holds exactly what was packed. The disc image is still an ordinary
/// file at a path on disk, so the orchestration around it is exercised end to end.
/// </summary>
/// <remarks>
/// Nothing is written to a physical drive -- the output is a real .iso image a
/// workstation or radiologist's laptop can mount. "Verification" here means
/// verification of the packed disc content, in the same sense the drive's own
/// burn-verify reads back what was written.
/// </remarks>
public sealed class IsoFileBurner : IDiscBurner
{
    public async Task<DiscBurnResult> BurnAsync(
        string sourceDirectory,
        string outputPath,
        CancellationToken cancellationToken)
    {
        // Every file under the folder, at any depth, is packed and later verified; an empty folder
        // still builds an image and verifies with a count of zero.
        var sourceFiles = Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories);

        var builder = new CDBuilder
        {
            UseJoliet = true,
            VolumeIdentifier = "OPENDICOMBURN",
        };

        foreach (var sourceFile in sourceFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The same relative path is rebuilt in verification, so both places must map a file to
            // an identical image path or verification reports it missing.
            builder.AddFile(ToIsoPath(sourceDirectory, sourceFile), sourceFile);
        }

        var outputDirectory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(outputDirectory))
        {
            // Build writes straight to the output path, so its folder must exist first; a bare
            // file name has no folder part and is written to the working directory.
            Directory.CreateDirectory(outputDirectory);
        }

        builder.Build(outputPath);

        return await VerifyAsync(sourceDirectory, sourceFiles, outputPath, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<DiscBurnResult> VerifyAsync(
        string sourceDirectory,
        string[] sourceFiles,
        string isoPath,
        CancellationToken cancellationToken)
    {
        // This stream stays open for the whole check because the reader over it is disposed before
        // the stream is, in the finally block.
        var isoStream = File.OpenRead(isoPath);
        try
        {
            using var isoReader = new CDReader(isoStream, joliet: true);

            var verifiedCount = 0;
            foreach (var sourceFile in sourceFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var isoFilePath = ToIsoPath(sourceDirectory, sourceFile);
                // Verification stops at the first missing or mismatched file, and the failure
                // carries only the count verified before it.
                if (!isoReader.FileExists(isoFilePath))
                {
                    return DiscBurnResult.Failed(
                        $"Verification failed: '{isoFilePath}' is missing from the disc image.",
                        verifiedCount);
                }

                // Each stream is disposed inside ComputeHashAsync, so no source or image file
                // stays open between iterations.
                var expectedHash = await ComputeHashAsync(File.OpenRead(sourceFile), cancellationToken)
                    .ConfigureAwait(false);
                var actualHash = await ComputeHashAsync(
                    isoReader.OpenFile(isoFilePath, FileMode.Open), cancellationToken).ConfigureAwait(false);

                // Byte-wise comparison of the two SHA-256 digests; any single changed byte in a
                // file fails the check.
                if (!expectedHash.AsSpan().SequenceEqual(actualHash))
                {
                    return DiscBurnResult.Failed(
                        $"Verification failed: hash mismatch for '{isoFilePath}'.",
                        verifiedCount);
                }

                verifiedCount++;
            }

            return DiscBurnResult.Ok(verifiedCount);
        }
        finally
        {
            await isoStream.DisposeAsync();
        }
    }

    private static async Task<byte[]> ComputeHashAsync(Stream stream, CancellationToken cancellationToken)
    {
        await using (stream)
        {
            return await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Image paths use backslashes; a file directly under the source folder maps to its bare name.
    /// </summary>
    private static string ToIsoPath(string sourceDirectory, string absoluteFilePath) =>
        Path.GetRelativePath(sourceDirectory, absoluteFilePath)
            .Replace(Path.DirectorySeparatorChar, '\\');
}
