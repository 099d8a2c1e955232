using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain.Updates;

namespace OpenDicomBurn.Application;

/// <summary>
/// Drives the self-update flow: check for a newer version, download and verify the installer, and
/// hand off to it. Every external dependency (the manifest source, the downloader, the installer
/// launcher) is injected so the logic is fully unit-testable without a network connection or a
/// real installer process.
/// </summary>
public sealed class UpdateService
{
    private readonly IUpdateManifestSource _manifestSource;
    private readonly IUpdateDownloader _downloader;
    private readonly IInstallerLauncher _installerLauncher;
    private readonly ILogger<UpdateService> _logger;

    public UpdateService(
        IUpdateManifestSource manifestSource,
        IUpdateDownloader downloader,
        IInstallerLauncher installerLauncher,
        ILogger<UpdateService>? logger = null)
    {
        _manifestSource = manifestSource;
        _downloader = downloader;
        _installerLauncher = installerLauncher;
        _logger = logger ?? NullLogger<UpdateService>.Instance;
    }

    /// <summary>
    /// Checks the published manifest against the running version and the user's skipped version.
    /// A missing or invalid manifest resolves to <see cref="UpdateCheckResult.UpToDate"/>.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdateAsync(
        Version currentVersion,
        string? skippedVersion,
        CancellationToken cancellationToken = default)
    {
        var manifest = await _manifestSource.FetchAsync(cancellationToken).ConfigureAwait(false);
        if (manifest is null)
        {
            return UpdateCheckResult.UpToDate;
        }

        // A missing or unparseable manifest version is treated as no update, so a bad manifest can
        // never trigger an install.
        if (!TryNormalizeVersion(manifest.Version, out var available))
        {
            _logger.LogWarning("Update manifest had an unparseable version '{Version}'; ignoring.", manifest.Version);
            return UpdateCheckResult.UpToDate;
        }

        var running = Normalize(currentVersion);
        if (available <= running)
        {
            _logger.LogInformation("Update check: running {Current} is current (manifest {Available}).", running, available);
            return UpdateCheckResult.UpToDate;
        }

        // A critical release (explicit ForceUpdate flag, or the running version is below the
        // manifest's minimum version) is mandatory and cannot be skipped.
        var mandatory = manifest.ForceUpdate
            || (TryNormalizeVersion(manifest.MinimumVersion, out var minimum) && running < minimum);

        // The skipped value is compared against the raw manifest string, not the normalised
        // version. So "1.2" does not match a skip stored as "1.2.0".
        if (!mandatory && string.Equals(skippedVersion, manifest.Version, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation("Update {Available} is available but was skipped by the user.", available);
            return UpdateCheckResult.UpToDate;
        }

        _logger.LogInformation(
            "Update available: {Available} (running {Current}), mandatory: {Mandatory}.",
            available, running, mandatory);
        return UpdateCheckResult.Available(manifest, mandatory);
    }

    /// <summary>
    /// Downloads the installer, verifies its SHA-256 against the manifest, and — only on a
    /// verified match — launches it and shuts the app down. A failed verification deletes the
    /// download and returns a failure result rather than throwing.
    /// </summary>
    public async Task<UpdateInstallResult> DownloadAndInstallAsync(
        UpdateManifest manifest,
        CancellationToken cancellationToken = default)
    {
        // Never install an artifact we can't verify: a missing checksum means we can't prove the
        // download wasn't tampered with, and a malformed URL can't even be downloaded. Refusing
        // here keeps the guarantee that only checksummed, reachable updates ever execute.
        if (string.IsNullOrWhiteSpace(manifest.Sha256))
        {
            _logger.LogWarning("Refusing to install update {Version}: manifest has no SHA-256 checksum.", manifest.Version);
            return UpdateInstallResult.Failed("This update can't be verified (no checksum published) and won't be installed automatically.");
        }

        if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var downloadUri))
        {
            _logger.LogWarning("Refusing to install update {Version}: invalid download URL '{Url}'.", manifest.Version, manifest.DownloadUrl);
            return UpdateInstallResult.Failed("This update has an invalid download link and won't be installed automatically.");
        }

        string installerPath;
        try
        {
            installerPath = await _downloader.DownloadToTempAsync(downloadUri, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning("Update {Version} download failed: {Error}", manifest.Version, ex.Message);
            return UpdateInstallResult.Failed("The update download failed. Check your connection and try again.");
        }

        var actualHash = await ComputeSha256Async(installerPath, cancellationToken).ConfigureAwait(false);
        // Convert.ToHexString gives uppercase hex. The comparison ignores case and surrounding
        // whitespace, so lowercase checksums in the manifest still match.
        if (!HashesMatch(actualHash, manifest.Sha256))
        {
            TryDelete(installerPath);
            _logger.LogWarning("Update {Version} checksum mismatch (expected {Expected}, got {Actual}); not installing.", manifest.Version, manifest.Sha256, actualHash);
            return UpdateInstallResult.Failed("The downloaded update failed its integrity check and won't be installed.");
        }

        _logger.LogInformation("Update {Version} downloaded and verified; launching installer.", manifest.Version);
        // The launch happens only after the hash matches, and the file is not checked again
        // between verification and launch.
        _installerLauncher.LaunchAndShutdown(installerPath);
        return UpdateInstallResult.Ok();
    }

    private static async Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(filePath);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(hash);
    }

    private static bool HashesMatch(string actualHex, string expectedHex) =>
        string.Equals(actualHex.Trim(), expectedHex.Trim(), StringComparison.OrdinalIgnoreCase);

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // Best effort — a leftover temp installer is harmless.
        }
    }

    private static bool TryNormalizeVersion(string? raw, out Version normalized)
    {
        if (Version.TryParse(raw, out var parsed))
        {
            normalized = Normalize(parsed);
            return true;
        }

        // The out value is a placeholder that callers must ignore whenever the method returns
        // false.
        normalized = new Version(0, 0, 0);
        return false;
    }

    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0));
}
