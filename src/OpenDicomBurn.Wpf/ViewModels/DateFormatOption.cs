namespace OpenDicomBurn.Wpf.ViewModels;

/// <summary>
/// Pairs a date format pattern string with a human-readable label for UI display.
/// </summary>
public sealed record DateFormatOption(string Label, string Pattern)
{
    /// <summary>
    /// All available date format options, generated from <see cref="OpenDicomBurn.Domain.DateFormatOptions.All"/>.
    /// The label for each option is the pattern itself.
    /// </summary>
    public static readonly IReadOnlyList<DateFormatOption> All = OpenDicomBurn.Domain.DateFormatOptions.All
        .Select(pattern => new DateFormatOption(pattern, pattern))
        .ToList();
}
