/*
 * Describes a published release and the outcomes of checking for and installing it; a check gives
 * either the shared UpToDate value, with no manifest, or Available, with the manifest and whether
 * it is mandatory.
 */
namespace OpenDicomBurn.Domain.Updates;

/// <summary>The published description of the newest release, read from JSON.</summary>
public sealed class UpdateManifest
{
    public string? Version { get; init; }
    public string? MinimumVersion { get; init; }
    public bool ForceUpdate { get; init; }
    public string? Sha256 { get; init; }
    public string? DownloadUrl { get; init; }
}

public sealed record UpdateCheckResult(bool IsUpdateAvailable, UpdateManifest? Manifest, bool IsMandatory)
{
    /// <summary>
    /// One shared instance, since an up-to-date result carries no data.
    /// </summary>
    public static UpdateCheckResult UpToDate { get; } = new(false, null, false);

    public static UpdateCheckResult Available(UpdateManifest manifest, bool mandatory) => new(true, manifest, mandatory);
}

public sealed record UpdateInstallResult(bool Success, string? ErrorMessage)
{
    public static UpdateInstallResult Ok() => new(true, null);

    public static UpdateInstallResult Failed(string errorMessage) => new(false, errorMessage);
}
