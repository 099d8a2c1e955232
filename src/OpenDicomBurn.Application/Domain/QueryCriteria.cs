namespace OpenDicomBurn.Domain;

/// <summary>
/// Study-level search keys; a null or blank key matches everything.
/// </summary>
public sealed class QueryCriteria
{
    public string? PatientName { get; init; }
    public string? PatientId { get; init; }
    public string? AccessionNumber { get; init; }
    public DateOnly? StudyDateFrom { get; init; }
    public DateOnly? StudyDateTo { get; init; }
    public IReadOnlyList<string> Modalities { get; init; } = [];

    /// <summary>Results kept per node; null means no cap.</summary>
    public int? MaxResults { get; init; }

    /// <summary>
    /// True when no text, date or modality narrows the query, so it would list the whole archive.
    /// MaxResults does not narrow it.
    /// </summary>
    public bool IsEmpty() =>
        string.IsNullOrWhiteSpace(PatientName) &&
        string.IsNullOrWhiteSpace(PatientId) &&
        string.IsNullOrWhiteSpace(AccessionNumber) &&
        StudyDateFrom is null &&
        StudyDateTo is null &&
        Modalities.Count == 0;
}
