/*
 * Holds study and series rows from STAGE C-FIND queries as init-only data; lists of StudyRecord
 * are what NodeQueryResult carries for each node, and its PatientId, PatientName, StudyInstanceUid
 * and StudyDate are the inputs LibraryPathBuilder takes for library folders.
 */
namespace OpenDicomBurn.Domain;

/// <summary>One study as a PACS returned it for a C-FIND at STUDY level.</summary>
public sealed class StudyRecord
{
    public Guid SourceNodeId { get; init; }
    public string PatientName { get; init; } = string.Empty;
    public string PatientId { get; init; } = string.Empty;
    /// <summary>
    /// LibraryPathBuilder names the study folder from the date and a hash of this UID, so records
    /// with the same UID and StudyDate map to the same folder.
    /// </summary>
    public string StudyInstanceUid { get; init; } = string.Empty;
    public string? AccessionNumber { get; init; }
    public DateOnly? StudyDate { get; init; }
    public IReadOnlyList<string> ModalitiesInStudy { get; init; } = [];
    public string? StudyDescription { get; init; }
    /// <summary>
    /// Nullable, so a count the query did not supply stays distinct from a real zero.
    /// </summary>
    public int? NumberOfSeries { get; init; }
    public int? NumberOfInstances { get; init; }
    public DateOnly? PatientBirthDate { get; init; }
    public string? PatientSex { get; init; }
    public string? InstitutionName { get; init; }
    public string? ReferringPhysicianName { get; init; }
    public string? PerformingPhysicianName { get; init; }
}

/// <summary>One series of a study, from a C-FIND at SERIES level.</summary>
public sealed class SeriesRecord
{
    public string StudyInstanceUid { get; init; } = string.Empty;
    /// <summary>
    /// MediaLayoutBuilder keys a series by patient, study and series UID together.
    /// </summary>
    public string SeriesInstanceUid { get; init; } = string.Empty;
    public string? SeriesNumber { get; init; }
    public string Modality { get; init; } = string.Empty;
    public string? SeriesDescription { get; init; }
    public int? NumberOfInstances { get; init; }
}
