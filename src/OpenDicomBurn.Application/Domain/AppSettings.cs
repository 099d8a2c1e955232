namespace OpenDicomBurn.Domain;

/// <summary>
/// The whole persisted settings object; a new instance carries the defaults used before anything
/// was saved.
/// </summary>
public sealed class AppSettings
{
    public string LocalAeTitle { get; set; } = "OPENDICOMBURN";
    public int LocalStoragePort { get; set; } = 11112;

    /// <summary>Empty until the user configures it.</summary>
    public string LibraryStorageRoot { get; set; } = string.Empty;
    public string DateFormat { get; set; } = "yyyy-MM-dd";
    public string? DefaultDicomPlayerName { get; set; }
    public string? SkippedUpdateVersion { get; set; }

    /// <summary>Where the update manifest is published; null means no update source is configured.</summary>
    public string? UpdateManifestUrl { get; set; }
}

/// <summary>The date display patterns the settings accept.</summary>
public static class DateFormatOptions
{
    public static readonly IReadOnlyList<string> All = ["yyyy-MM-dd", "dd.MM.yyyy", "dd/MM/yyyy", "MM/dd/yyyy"];
}
