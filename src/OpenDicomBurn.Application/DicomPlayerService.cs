#pragma warning disable CA1031

namespace OpenDicomBurn.Application;

/// <summary>
/// Manages the DICOM players that ship alongside every burned DICOM disc. Each player is a plain folder under a caller-provided
/// players-root directory; the chosen player's contents are copied next to the disc's own files (e.g. at the disc's root) at burn/copy time so a
/// patient can open the disc without pre-installed viewer software.
/// </summary>
public sealed class DicomPlayerService {
    private readonly string _playersRoot;

    /// <summary>
    /// Initializes a new instance of the <see cref="DicomPlayerService" /> class.
    /// </summary>
    /// <param name="playersRoot">The injected players-root directory.</param>
    public DicomPlayerService(string playersRoot) {
        _playersRoot = playersRoot;
    }

    /// <summary>
    /// Lists the names (subfolder names) of every available player, alphabetically.
    /// </summary>
    /// <returns>The player names, or an empty list if the players root does not exist.</returns>
    public IReadOnlyList<string> ListPlayers() {
        // A missing root is treated as "no players" rather than an error, so a fresh install with
        // no players folder still lists cleanly.
        if (!Directory.Exists(_playersRoot)) {
            return [];
        }

        // Only subfolders count as players; loose files in the root are ignored. The sort ignores
        // case, so "beta" and "Alpha" list as Alpha, beta.
        return Directory.GetDirectories(_playersRoot)
            .Select(Path.GetFileName)
            .Where(static name => !string.IsNullOrEmpty(name))
            .Select(static name => name!)
            .OrderBy(static name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Gets the absolute path of a named player's folder.
    /// </summary>
    /// <param name="playerName">The player's folder name.</param>
    /// <returns>The absolute folder path.</returns>
    public string GetPlayerFolderPath(string playerName) => Path.Combine(_playersRoot, playerName);

    /// <summary>
    /// Deletes a named player's folder (and everything in it).
    /// </summary>
    /// <param name="name">The player's folder name.</param>
    /// <returns>
    /// <c>True</c> if a folder existed and was deleted; <c>false</c> if there was no folder to delete.
    /// </returns>
    public bool DeletePlayer(string name) {
        // The name is combined with the root without checks here, so callers should pass a name
        // that has already gone through ValidateNewPlayer or came from ListPlayers.
        string path = GetPlayerFolderPath(name);
        if (!Directory.Exists(path)) {
            return false;
        }

        // Recursive delete removes the whole player tree; a non-recursive delete would throw on
        // any non-empty folder.
        Directory.Delete(path, recursive: true);
        return true;
    }

    /// <summary>
    /// Validates that a new player can be created from the given name and source folder, without side effects.
    /// </summary>
    /// <param name="name">The desired folder name for the player.</param>
    /// <param name="sourceFolderPath">The source folder whose contents would be copied into the new player folder.</param>
    /// <returns>A <see cref="ValidationResult" /> enumerating every problem found.</returns>
    public ValidationResult ValidateNewPlayer(string name, string sourceFolderPath) {
        var errors = new List<string>();

        // The name checks are chained so that only the first problem with the name is reported;
        // the existence check runs only on a name that is usable as a folder name.
        if (string.IsNullOrWhiteSpace(name)) {
            errors.Add("Player name is required.");
        } else if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) {
            errors.Add("Player name contains characters that aren't allowed in a folder name.");
        } else if (Directory.Exists(GetPlayerFolderPath(name))) {
            errors.Add($"A player named '{name}' already exists.");
        }

        // The source checks are independent of the name checks, so one call can report a name
        // problem and a source problem together.
        if (string.IsNullOrWhiteSpace(sourceFolderPath)) {
            errors.Add("Choose the folder containing the player's files.");
        } else if (!Directory.Exists(sourceFolderPath)) {
            errors.Add("The selected source folder does not exist.");
        }

        return errors.Count == 0 ? ValidationResult.Success : ValidationResult.Fail(errors.ToArray());
    }

    /// <summary>
    /// Creates a new player folder (validating first) and copies the contents of a source folder into it.
    /// </summary>
    /// <param name="name">The desired folder name for the player.</param>
    /// <param name="sourceFolderPath">The source folder to copy from (its files/subfolders, not the folder itself).</param>
    /// <param name="cancellationToken">Cancellation for the (potentially large) copy.</param>
    /// <returns>A <see cref="ValidationResult" /> - success, or every reason creation was refused.</returns>
    public async Task<ValidationResult> CreatePlayerAsync(string name, string sourceFolderPath, CancellationToken cancellationToken = default) {
        // The checks are repeated here rather than trusted from an earlier call, because the
        // folder may have been created or the source removed in the meantime.
        ValidationResult validation = ValidateNewPlayer(name, sourceFolderPath);
        if (!validation.IsValid) {
            return validation;
        }

        string destinationDirectory = GetPlayerFolderPath(name);
        Directory.CreateDirectory(destinationDirectory);

        try {
            await CopyDirectoryRecursivelyAsync(sourceFolderPath, destinationDirectory, cancellationToken).ConfigureAwait(false);
        } catch {
            // A partly filled folder would list as a broken player and refuse a retry under the
            // same name, so a failed or cancelled copy removes it.
            Directory.Delete(destinationDirectory, recursive: true);
            throw;
        }

        return ValidationResult.Success;
    }

    /// <summary>
    /// The copy is done in two passes: first every subfolder, so empty folders are carried over
    /// too, then every file.
    /// </summary>
    private static async Task CopyDirectoryRecursivelyAsync(string sourceDirectory, string destinationDirectory, CancellationToken cancellationToken) {
        foreach (string sourceSubdirectory in Directory.GetDirectories(sourceDirectory, "*", SearchOption.AllDirectories)) {
            cancellationToken.ThrowIfCancellationRequested();
            string relative = Path.GetRelativePath(sourceDirectory, sourceSubdirectory);
            Directory.CreateDirectory(Path.Combine(destinationDirectory, relative));
        }

        foreach (string sourceFile in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories)) {
            cancellationToken.ThrowIfCancellationRequested();
            string relative = Path.GetRelativePath(sourceDirectory, sourceFile);
            string destinationFile = Path.Combine(destinationDirectory, relative);

            // Creating the parent again costs nothing if it already exists and also covers files
            // placed directly under the root.
            Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)!);

            // File.Create overwrites a destination file that already exists.
            await using Stream sourceStream = File.OpenRead(sourceFile);
            await using Stream destinationStream = File.Create(destinationFile);
            await sourceStream.CopyToAsync(destinationStream, cancellationToken).ConfigureAwait(false);
        }
    }
}
