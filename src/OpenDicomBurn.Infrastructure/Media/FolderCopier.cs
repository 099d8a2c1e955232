/*
 * Copies every file under a source folder to a destination with the same relative paths, then
 * verifies them in a second pass. The copy pass finishes before any hash is taken. Verification
 * stops at the first missing or differing file and reports how many files passed before it.
 * Cancellation is checked per file in both passes and ends the call with an exception, not a
 * failed result.
 */
using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain.Jobs;
using System.Security.Cryptography;

namespace OpenDicomBurn.Infrastructure.Media;

/// <summary>
/// Copies a prepared folder to a destination such as a USB drive, keeping relative paths, then
/// reads every copy back and compares its SHA-256 with its source, as IsoFileBurner does for an
/// image.
/// </summary>
public sealed class FolderCopier : IFolderCopier
{
    public async Task<DiscBurnResult> CopyAsync(
        string sourceDirectory,
        string destinationDirectory,
        CancellationToken cancellationToken)
    {
        // Listed once and reused by both passes, so files added to the source during the copy are
        // neither copied nor verified.
        var sourceFiles = Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories);

        foreach (var sourceFile in sourceFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var destinationFile = Path.Combine(destinationDirectory, Path.GetRelativePath(sourceDirectory, sourceFile));
            Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)!);
            await using var source = File.OpenRead(sourceFile);
            // File.Create truncates an existing destination file, so a rerun overwrites earlier
            // copies.
            await using var destination = File.Create(destinationFile);
            await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
        }

        var verifiedCount = 0;
        foreach (var sourceFile in sourceFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relativePath = Path.GetRelativePath(sourceDirectory, sourceFile);
            var copiedFile = Path.Combine(destinationDirectory, relativePath);
            if (!File.Exists(copiedFile))
            {
                // verifiedCount holds only the files checked before this one; if the third file is
                // missing, for example, the result reports 2.
                return DiscBurnResult.Failed($"Verification failed: '{relativePath}' is missing from the destination.", verifiedCount);
            }

            var expectedHash = await HashAsync(sourceFile, cancellationToken).ConfigureAwait(false);
            var actualHash = await HashAsync(copiedFile, cancellationToken).ConfigureAwait(false);
            if (!expectedHash.AsSpan().SequenceEqual(actualHash))
            {
                return DiscBurnResult.Failed($"Verification failed: hash mismatch for '{relativePath}'.", verifiedCount);
            }

            verifiedCount++;
        }

        return DiscBurnResult.Ok(verifiedCount);
    }

    private static async Task<byte[]> HashAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
    }
}
