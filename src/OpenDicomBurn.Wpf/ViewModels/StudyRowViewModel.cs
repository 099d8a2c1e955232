/*
 * Wraps a StudyRecord and the PacsNode it came from for display. Dates and modalities are
 * formatted once in the constructor, names and IDs read straight through to the record, and
 * ToTarget packs the fields a retrieve needs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Wpf.ViewModels;

/// <summary>One study in the query results, with the node it came from and its check box.</summary>
public sealed partial class StudyRowViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public StudyRowViewModel(StudyRecord study, PacsNode node, string dateFormat)
    {
        Study = study;
        Node = node;
        // A missing date shows as empty text. The format string comes from the caller.
        StudyDateText = study.StudyDate?.ToString(dateFormat) ?? string.Empty;
        PatientBirthDateText = study.PatientBirthDate?.ToString(dateFormat) ?? string.Empty;
        // Example: the modalities CT and PT show as "CT, PT".
        Modalities = string.Join(", ", study.ModalitiesInStudy);
    }

    public StudyRecord Study { get; }

    public PacsNode Node { get; }

    public string NodeName => Node.DisplayName;

    public string PatientName => Study.PatientName;

    public string PatientId => Study.PatientId;

    public string StudyDateText { get; }

    public string PatientBirthDateText { get; }

    public string Modalities { get; }

    public RetrieveTarget ToTarget() =>
        new(Node, NodeName, Study.StudyInstanceUid, Study.PatientId, Study.PatientName, Study.PatientBirthDate);
}
