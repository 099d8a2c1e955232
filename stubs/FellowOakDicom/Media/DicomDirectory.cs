// Stand-in for the fo-dicom package (not served by any reachable registry): a DICOMDIR with
// PATIENT, STUDY, SERIES and IMAGE records and their offsets (PS3.3 F.5, PS3.10 8).
namespace FellowOakDicom.Media;

public sealed class DicomDirectory
{
    private const string MediaStorageDirectoryStorage = "1.2.840.10008.1.3.10";

    private readonly bool _explicitVr;
    private readonly List<Record> _patients = new();

    public DicomDirectory(bool explicitVr) => _explicitVr = explicitVr;

    public string FileSetID { get; set; } = string.Empty;

    /// <summary>Adds an IMAGE record for the file, under its patient, study and series records.</summary>
    public void AddFile(DicomFile file, string fileId)
    {
        // Nothing is returned here, unlike fo-dicom, whose AddFile returns the directory entry it
        // creates for the file.
        var source = file.Dataset;
        var patient = Child(_patients, "PATIENT", source.GetString(DicomTag.PatientID), source, DicomTag.PatientName, DicomTag.PatientID);
        var study = Child(patient.Children, "STUDY", source.GetString(DicomTag.StudyInstanceUID), source,
            DicomTag.StudyDate, DicomTag.StudyTime, DicomTag.AccessionNumber, DicomTag.StudyDescription, DicomTag.StudyInstanceUID, DicomTag.StudyID);
        var series = Child(study.Children, "SERIES", source.GetString(DicomTag.SeriesInstanceUID), source,
            DicomTag.Modality, DicomTag.SeriesInstanceUID, DicomTag.SeriesNumber);
        var image = Child(series.Children, "IMAGE", source.GetString(DicomTag.SOPInstanceUID), source, DicomTag.InstanceNumber);
        image.Dataset.AddOrUpdate(DicomTag.ReferencedFileID, fileId.Split('\\'));
        image.Dataset.AddOrUpdate(DicomTag.ReferencedSOPClassUIDInFile, source.GetString(DicomTag.SOPClassUID));
        image.Dataset.AddOrUpdate(DicomTag.ReferencedSOPInstanceUIDInFile, source.GetString(DicomTag.SOPInstanceUID));
        image.Dataset.AddOrUpdate(DicomTag.ReferencedTransferSyntaxUIDInFile, source.InternalTransferSyntax.UID.UID);
    }

    public Task SaveAsync(string path)
    {
        // Records are laid out depth first; each one's offsets point at other records' item tags,
        // so the file is written once to learn where the items start and again with the offsets.
        var ordered = new List<Record>();
        Flatten(_patients, ordered);
        var syntax = _explicitVr ? DicomTransferSyntax.ExplicitVRLittleEndian : DicomTransferSyntax.ImplicitVRLittleEndian;
        var dataset = new DicomDataset(syntax);
        dataset.AddOrUpdate(DicomTag.FileSetID, FileSetID);
        dataset.SetUShort(DicomTag.FileSetConsistencyFlag, 0);
        dataset.AddSequence(DicomTag.DirectoryRecordSequence, ordered.Select(r => r.Dataset).ToList());
        var meta = new DicomDataset();
        meta.AddOrUpdate(DicomTag.MediaStorageSOPClassUID, MediaStorageDirectoryStorage);
        meta.AddOrUpdate(DicomTag.MediaStorageSOPInstanceUID, DicomUID.Generate().UID);
        var file = new DicomFile(dataset, meta);

        var offsets = new Dictionary<DicomDataset, uint>();
        for (int pass = 0; pass < 2; pass++)
        {
            dataset.SetUInt(DicomTag.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity, OffsetOf(_patients.FirstOrDefault(), offsets));
            dataset.SetUInt(DicomTag.OffsetOfTheLastDirectoryRecordOfTheRootDirectoryEntity, OffsetOf(_patients.LastOrDefault(), offsets));
            foreach (var record in ordered)
            {
                record.Dataset.SetUInt(DicomTag.OffsetOfTheNextDirectoryRecord, OffsetOf(record.Next, offsets));
                record.Dataset.SetUShort(DicomTag.RecordInUseFlag, 0xFFFF);
                record.Dataset.SetUInt(DicomTag.OffsetOfReferencedLowerLevelDirectoryEntity, OffsetOf(record.Children.FirstOrDefault(), offsets));
            }

            byte[] bytes = file.ToBytes((item, position) => offsets[item] = (uint)position);
            if (pass == 1)
            {
                return File.WriteAllBytesAsync(path, bytes);
            }
        }

        return Task.CompletedTask;
    }

    private static uint OffsetOf(Record? record, Dictionary<DicomDataset, uint> offsets) =>
        record is not null && offsets.TryGetValue(record.Dataset, out uint offset) ? offset : 0;

    private static void Flatten(List<Record> level, List<Record> ordered)
    {
        foreach (var record in level)
        {
            ordered.Add(record);
            Flatten(record.Children, ordered);
        }
    }

    private static Record Child(List<Record> siblings, string type, string key, DicomDataset source, params DicomTag[] copied)
    {
        var existing = siblings.FirstOrDefault(r => r.Key == key);
        if (existing is not null)
        {
            return existing;
        }

        var record = new Record(key);
        record.Dataset.AddOrUpdate(DicomTag.DirectoryRecordType, type);
        foreach (var tag in copied)
        {
            record.Dataset.AddOrUpdate(tag, source.TryGetValues(tag, out string[] values) ? values : []);
        }

        if (siblings.Count > 0)
        {
            siblings[^1].Next = record;
        }

        siblings.Add(record);
        return record;
    }

    private sealed class Record(string key)
    {
        public string Key { get; } = key;
        public DicomDataset Dataset { get; } = new();
        public List<Record> Children { get; } = new();
        public Record? Next { get; set; }
    }
}
