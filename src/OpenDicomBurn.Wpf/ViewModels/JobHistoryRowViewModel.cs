using OpenDicomBurn.Domain.Jobs;

namespace OpenDicomBurn.Wpf.ViewModels;

/// <summary>
/// Presentation shape for one job record loaded from the history store. It keeps the
/// row-formatting logic in one place so every history grid shows the same text.
/// </summary>
public sealed class JobHistoryRowViewModel
{
    /// <summary>
    /// dateFormat is used for the birth date and, with " HH:mm:ss" appended, for the completion
    /// time, e.g. "yyyy-MM-dd HH:mm:ss".
    /// </summary>
    public JobHistoryRowViewModel(JobRecord record, string dateFormat = "yyyy-MM-dd")
    {
        NodeName = record.NodeName;
        StudyInstanceUids = record.StudyInstanceUids;
        PatientId = record.PatientId;
        PatientName = record.PatientName;
        PatientBirthDateText = record.PatientBirthDate?.ToString(dateFormat);
        // Any state without its own case shows its enum name unchanged.
        Status = record.State switch
        {
            JobState.Completed => $"Completed ({record.CompletedSubOperations} {Pluralizer.Pluralize(record.CompletedSubOperations, "image", "images")})",
            JobState.Failed => $"Failed: {record.ErrorText}",
            JobState.Cancelled => "Cancelled",
            _ => record.State.ToString()
        };
        // The completion time is converted to local time before formatting. A record with no
        // completion time shows an empty string, not null.
        CompletedAtText = record.CompletedAt?.ToLocalTime().ToString(dateFormat + " HH:mm:ss") ?? string.Empty;
        ErrorText = record.ErrorText;
    }

    public string NodeName { get; }
    public string StudyInstanceUids { get; }
    public string Status { get; }
    public string CompletedAtText { get; }
    public string? ErrorText { get; }
    public string? PatientId { get; }
    public string? PatientName { get; }
    public string? PatientBirthDateText { get; }

    /// <summary>
    /// Case-insensitive "contains" search across the node name, study UIDs, status,
    /// patient name and patient ID. An empty filter matches every row.
    /// </summary>
    public bool Matches(string? filterText)
    {
        // A whitespace-only filter also matches every row. The patient fields may be null, so they
        // can only match when present.
        if (string.IsNullOrWhiteSpace(filterText)) return true;
        return NodeName.Contains(filterText, StringComparison.OrdinalIgnoreCase)
            || StudyInstanceUids.Contains(filterText, StringComparison.OrdinalIgnoreCase)
            || Status.Contains(filterText, StringComparison.OrdinalIgnoreCase)
            || (PatientName?.Contains(filterText, StringComparison.OrdinalIgnoreCase) ?? false)
            || (PatientId?.Contains(filterText, StringComparison.OrdinalIgnoreCase) ?? false);
    }
}
