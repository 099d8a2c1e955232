// Stand-in for the fo-dicom package (not served by any reachable registry): DICOM Part 10 files
// with preamble, "DICM" and the group 0002 meta information in Explicit VR Little Endian (PS3.10 7).
using System.IO.Compression;

namespace FellowOakDicom;

public sealed class DicomFile
{
    internal const string ImplementationClassUid = "2.25.135284726372185419087534236722938184421";

    /// <summary>A deflated or big-endian data set, kept as read and written back unchanged.</summary>
    private readonly byte[]? _opaqueDataset;

    internal DicomFile(DicomDataset dataset, DicomDataset? fileMetaInfo = null, byte[]? opaqueDataset = null)
    {
        Dataset = dataset;
        FileMetaInfo = fileMetaInfo ?? new DicomDataset();
        _opaqueDataset = opaqueDataset;
    }

    public DicomDataset Dataset { get; }

    internal DicomDataset FileMetaInfo { get; }

    public static DicomFile Open(string path) => Parse(File.ReadAllBytes(path));

    public static async Task<DicomFile> OpenAsync(string path) => Parse(await File.ReadAllBytesAsync(path).ConfigureAwait(false));

    public Task SaveAsync(string path) => File.WriteAllBytesAsync(path, ToBytes());

    internal static DicomFile Parse(byte[] data)
    {
        if (data.Length < 132 || DicomDataset.TextEncoding.GetString(data, 128, 4) != "DICM")
        {
            // No Part 10 header: a bare data set in the default Implicit VR Little Endian.
            return new DicomFile(DecodeDataset(data, 0, DicomTransferSyntax.ImplicitVRLittleEndian, out _));
        }

        int pos = 132;
        var meta = new DicomDataset();
        DicomCodec.ReadInto(meta, data, ref pos, data.Length, explicitVr: true, stopAt: tag => tag.Group != 0x0002);
        var syntax = DicomTransferSyntax.Parse(meta.GetString(DicomTag.TransferSyntaxUID));
        var dataset = DecodeDataset(data, pos, syntax, out byte[]? opaque);
        return new DicomFile(dataset, meta, opaque);
    }

    /// <summary>Decodes a data set in the given syntax; a deflated one is also kept as it came.</summary>
    internal static DicomDataset DecodeDataset(byte[] data, int offset, DicomTransferSyntax syntax, out byte[]? opaque)
    {
        opaque = null;
        byte[] plain = data;
        if (syntax.IsOpaque)
        {
            opaque = data[offset..];
            if (!syntax.Equals(DicomTransferSyntax.DeflatedExplicitVRLittleEndian))
            {
                return new DicomDataset(syntax);
            }

            using var inflated = new MemoryStream();
            using (var deflate = new DeflateStream(new MemoryStream(opaque), CompressionMode.Decompress))
            {
                deflate.CopyTo(inflated);
            }

            plain = inflated.ToArray();
            offset = 0;
        }

        var dataset = DicomCodec.Read(plain, offset, plain.Length, syntax.IsExplicitVR);
        dataset.InternalTransferSyntax = syntax;
        return dataset;
    }

    /// <summary>The whole file; onItem hears where each sequence item starts in it.</summary>
    internal byte[] ToBytes(Action<DicomDataset, long>? onItem = null)
    {
        var syntax = Dataset.InternalTransferSyntax;
        var meta = new DicomDataset();
        meta.Add(new DicomElement(DicomTag.FileMetaInformationVersion, "OB", [0, 1]));
        meta.AddOrUpdate(DicomTag.MediaStorageSOPClassUID, Dataset.GetSingleValueOrDefault(DicomTag.SOPClassUID, FileMetaInfo.GetString(DicomTag.MediaStorageSOPClassUID)));
        meta.AddOrUpdate(DicomTag.MediaStorageSOPInstanceUID, Dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, FileMetaInfo.GetString(DicomTag.MediaStorageSOPInstanceUID)));
        meta.AddOrUpdate(DicomTag.TransferSyntaxUID, syntax.UID.UID);
        meta.AddOrUpdate(DicomTag.ImplementationClassUID, ImplementationClassUid);
        meta.AddOrUpdate(DicomTag.ImplementationVersionName, "ODB_STANDIN");
        meta.SetUInt(DicomTag.FileMetaInformationGroupLength, (uint)DicomCodec.ToBytes(meta, explicitVr: true).Length);

        using var stream = new MemoryStream();
        stream.Write(new byte[128]);
        stream.Write("DICM"u8);
        DicomCodec.Write(stream, meta, explicitVr: true);
        if (_opaqueDataset is not null && syntax.IsOpaque)
        {
            stream.Write(_opaqueDataset);
        }
        else
        {
            DicomCodec.Write(stream, Dataset, syntax.IsExplicitVR, onItem);
        }

        return stream.ToArray();
    }
}
