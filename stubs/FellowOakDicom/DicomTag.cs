// Stand-in for the fo-dicom package (not served by any reachable registry): a DICOM tag with its
// VR, for the tags the program and this stand-in use (PS3.6).
namespace FellowOakDicom;

public sealed class DicomTag : IEquatable<DicomTag>, IComparable<DicomTag>
{
    /// <summary>
    /// Only the tags defined below are held, so Lookup gives any other tag the VR UN (UL at element
    /// 0), whereas fo-dicom's full PS3.6 dictionary supplies the VR of standard tags.
    /// </summary>
    private static readonly Dictionary<uint, DicomTag> Known = new();

    public DicomTag(ushort group, ushort element)
        : this(group, element, null)
    {
    }

    private DicomTag(ushort group, ushort element, string? vr)
    {
        Group = group;
        Element = element;
        VR = vr ?? (element == 0 ? "UL" : "UN");
    }

    public ushort Group { get; }

    public ushort Element { get; }

    /// <summary>The dictionary VR; UN for a tag this table does not hold (UL for group lengths).</summary>
    internal string VR { get; }

    internal uint Key => ((uint)Group << 16) | Element;

    /// <summary>The tag with its dictionary VR.</summary>
    internal static DicomTag Lookup(ushort group, ushort element) =>
        Known.TryGetValue(((uint)group << 16) | element, out var tag) ? tag : new DicomTag(group, element);

    private static DicomTag Define(ushort group, ushort element, string vr)
    {
        var tag = new DicomTag(group, element, vr);
        Known[tag.Key] = tag;
        return tag;
    }

    // Command set (PS3.7).
    internal static readonly DicomTag CommandGroupLength = Define(0x0000, 0x0000, "UL");
    internal static readonly DicomTag AffectedSOPClassUID = Define(0x0000, 0x0002, "UI");
    internal static readonly DicomTag CommandField = Define(0x0000, 0x0100, "US");
    internal static readonly DicomTag MessageID = Define(0x0000, 0x0110, "US");
    internal static readonly DicomTag MessageIDBeingRespondedTo = Define(0x0000, 0x0120, "US");
    internal static readonly DicomTag MoveDestination = Define(0x0000, 0x0600, "AE");
    internal static readonly DicomTag Priority = Define(0x0000, 0x0700, "US");
    internal static readonly DicomTag CommandDataSetType = Define(0x0000, 0x0800, "US");
    internal static readonly DicomTag Status = Define(0x0000, 0x0900, "US");
    internal static readonly DicomTag AffectedSOPInstanceUID = Define(0x0000, 0x1000, "UI");
    internal static readonly DicomTag NumberOfRemainingSuboperations = Define(0x0000, 0x1020, "US");
    internal static readonly DicomTag NumberOfCompletedSuboperations = Define(0x0000, 0x1021, "US");
    internal static readonly DicomTag NumberOfFailedSuboperations = Define(0x0000, 0x1022, "US");
    internal static readonly DicomTag NumberOfWarningSuboperations = Define(0x0000, 0x1023, "US");

    // File meta information (PS3.10).
    internal static readonly DicomTag FileMetaInformationGroupLength = Define(0x0002, 0x0000, "UL");
    internal static readonly DicomTag FileMetaInformationVersion = Define(0x0002, 0x0001, "OB");
    internal static readonly DicomTag MediaStorageSOPClassUID = Define(0x0002, 0x0002, "UI");
    internal static readonly DicomTag MediaStorageSOPInstanceUID = Define(0x0002, 0x0003, "UI");
    internal static readonly DicomTag TransferSyntaxUID = Define(0x0002, 0x0010, "UI");
    internal static readonly DicomTag ImplementationClassUID = Define(0x0002, 0x0012, "UI");
    internal static readonly DicomTag ImplementationVersionName = Define(0x0002, 0x0013, "SH");

    // Directory (PS3.3 F.5).
    internal static readonly DicomTag FileSetID = Define(0x0004, 0x1130, "CS");
    internal static readonly DicomTag OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity = Define(0x0004, 0x1200, "UL");
    internal static readonly DicomTag OffsetOfTheLastDirectoryRecordOfTheRootDirectoryEntity = Define(0x0004, 0x1202, "UL");
    internal static readonly DicomTag FileSetConsistencyFlag = Define(0x0004, 0x1212, "US");
    internal static readonly DicomTag DirectoryRecordSequence = Define(0x0004, 0x1220, "SQ");
    internal static readonly DicomTag OffsetOfTheNextDirectoryRecord = Define(0x0004, 0x1400, "UL");
    internal static readonly DicomTag RecordInUseFlag = Define(0x0004, 0x1410, "US");
    internal static readonly DicomTag OffsetOfReferencedLowerLevelDirectoryEntity = Define(0x0004, 0x1420, "UL");
    internal static readonly DicomTag DirectoryRecordType = Define(0x0004, 0x1430, "CS");
    internal static readonly DicomTag ReferencedFileID = Define(0x0004, 0x1500, "CS");
    internal static readonly DicomTag ReferencedSOPClassUIDInFile = Define(0x0004, 0x1510, "UI");
    internal static readonly DicomTag ReferencedSOPInstanceUIDInFile = Define(0x0004, 0x1511, "UI");
    internal static readonly DicomTag ReferencedTransferSyntaxUIDInFile = Define(0x0004, 0x1512, "UI");

    // Patient, study, series and instance attributes.
    internal static readonly DicomTag SOPClassUID = Define(0x0008, 0x0016, "UI");
    public static readonly DicomTag SOPInstanceUID = Define(0x0008, 0x0018, "UI");
    public static readonly DicomTag StudyDate = Define(0x0008, 0x0020, "DA");
    internal static readonly DicomTag StudyTime = Define(0x0008, 0x0030, "TM");
    public static readonly DicomTag AccessionNumber = Define(0x0008, 0x0050, "SH");
    internal static readonly DicomTag QueryRetrieveLevel = Define(0x0008, 0x0052, "CS");
    public static readonly DicomTag Modality = Define(0x0008, 0x0060, "CS");
    public static readonly DicomTag ModalitiesInStudy = Define(0x0008, 0x0061, "CS");
    public static readonly DicomTag InstitutionName = Define(0x0008, 0x0080, "LO");
    public static readonly DicomTag ReferringPhysicianName = Define(0x0008, 0x0090, "PN");
    public static readonly DicomTag StudyDescription = Define(0x0008, 0x1030, "LO");
    public static readonly DicomTag SeriesDescription = Define(0x0008, 0x103E, "LO");
    public static readonly DicomTag PerformingPhysicianName = Define(0x0008, 0x1050, "PN");
    public static readonly DicomTag PatientName = Define(0x0010, 0x0010, "PN");
    public static readonly DicomTag PatientID = Define(0x0010, 0x0020, "LO");
    public static readonly DicomTag PatientBirthDate = Define(0x0010, 0x0030, "DA");
    public static readonly DicomTag PatientSex = Define(0x0010, 0x0040, "CS");
    public static readonly DicomTag StudyInstanceUID = Define(0x0020, 0x000D, "UI");
    public static readonly DicomTag SeriesInstanceUID = Define(0x0020, 0x000E, "UI");
    internal static readonly DicomTag StudyID = Define(0x0020, 0x0010, "SH");
    public static readonly DicomTag SeriesNumber = Define(0x0020, 0x0011, "IS");
    internal static readonly DicomTag InstanceNumber = Define(0x0020, 0x0013, "IS");
    public static readonly DicomTag NumberOfStudyRelatedSeries = Define(0x0020, 0x1206, "IS");
    public static readonly DicomTag NumberOfStudyRelatedInstances = Define(0x0020, 0x1208, "IS");
    public static readonly DicomTag NumberOfSeriesRelatedInstances = Define(0x0020, 0x1209, "IS");

    // Image pixel module (PS3.3 C.7.6.3).
    internal static readonly DicomTag SamplesPerPixel = Define(0x0028, 0x0002, "US");
    internal static readonly DicomTag PhotometricInterpretation = Define(0x0028, 0x0004, "CS");
    internal static readonly DicomTag PlanarConfiguration = Define(0x0028, 0x0006, "US");
    internal static readonly DicomTag Rows = Define(0x0028, 0x0010, "US");
    internal static readonly DicomTag Columns = Define(0x0028, 0x0011, "US");
    internal static readonly DicomTag BitsAllocated = Define(0x0028, 0x0100, "US");
    internal static readonly DicomTag BitsStored = Define(0x0028, 0x0101, "US");
    internal static readonly DicomTag HighBit = Define(0x0028, 0x0102, "US");
    internal static readonly DicomTag PixelRepresentation = Define(0x0028, 0x0103, "US");
    internal static readonly DicomTag PixelData = Define(0x7FE0, 0x0010, "OW");

    // Item delimitation (PS3.5 7.5).
    internal static readonly DicomTag Item = new(0xFFFE, 0xE000, "NONE");
    internal static readonly DicomTag ItemDelimitationItem = new(0xFFFE, 0xE00D, "NONE");
    internal static readonly DicomTag SequenceDelimitationItem = new(0xFFFE, 0xE0DD, "NONE");

    public bool Equals(DicomTag? other) => other is not null && other.Key == Key;

    public override bool Equals(object? obj) => Equals(obj as DicomTag);

    public override int GetHashCode() => (int)Key;

    public int CompareTo(DicomTag? other) => other is null ? 1 : Key.CompareTo(other.Key);

    public override string ToString() => $"({Group:X4},{Element:X4})";
}
