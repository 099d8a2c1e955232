using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Wpf.ViewModels;

/// <summary>One study to retrieve from a node, with the patient details recorded in the history.</summary>
public sealed record RetrieveTarget(
    PacsNode Node,
    string NodeName,
    string StudyInstanceUid,
    string? PatientId,
    string? PatientName,
    DateOnly? PatientBirthDate);

/// <summary>Where a retrieved study is exported to.</summary>
public enum MediaExportKind
{
    Iso,
    UsbCopy,
    OpticalDisc,
}
