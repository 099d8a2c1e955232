// Stand-in for the fo-dicom package (not served by any reachable registry): reads and writes data
// sets in Implicit and Explicit VR Little Endian (PS3.5 7.1, 7.5, A.4).
using System.Buffers.Binary;

namespace FellowOakDicom;

internal static class DicomCodec
{
    private const uint Undefined = 0xFFFFFFFF;

    /// <summary>VRs whose explicit header has two reserved bytes and a 32-bit length.</summary>
    private static readonly HashSet<string> LongVrs = ["OB", "OD", "OF", "OL", "OV", "OW", "SQ", "SV", "UC", "UN", "UR", "UT", "UV"];

    /// <summary>
    /// This stub handles only the two little-endian encodings. fo-dicom also reads Explicit VR Big
    /// Endian and deflated data sets.
    /// </summary>
    public static DicomDataset Read(byte[] data, int offset, int end, bool explicitVr, Func<DicomTag, bool>? stopAt = null)
    {
        var dataset = new DicomDataset();
        ReadInto(dataset, data, ref offset, end, explicitVr, stopAt);
        return dataset;
    }

    /// <summary>Reads elements until end, an item delimiter, or a tag that stopAt names.</summary>
    public static void ReadInto(DicomDataset dataset, byte[] data, ref int pos, int end, bool explicitVr, Func<DicomTag, bool>? stopAt = null)
    {
        while (pos + 8 <= end)
        {
            var tag = DicomTag.Lookup(BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos)), BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos + 2)));
            if (stopAt?.Invoke(tag) == true)
            {
                return;
            }

            if (tag.Equals(DicomTag.ItemDelimitationItem))
            {
                pos += 8;
                return;
            }

            string vr = tag.VR;
            uint length;
            if (explicitVr)
            {
                vr = DicomDataset.TextEncoding.GetString(data, pos + 4, 2);
                if (LongVrs.Contains(vr))
                {
                    length = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(pos + 8));
                    pos += 12;
                }
                else
                {
                    length = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos + 6));
                    pos += 8;
                }
            }
            else
            {
                length = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(pos + 4));
                pos += 8;
            }

            if (vr == "SQ" || (vr == "UN" && length == Undefined))
            {
                // A UN element of undefined length holds a sequence in Implicit VR (PS3.5 6.2.2).
                bool itemsExplicit = explicitVr && vr == "SQ";
                int sequenceEnd = length == Undefined ? end : pos + (int)length;
                dataset.Add(new DicomElement(tag, "SQ", []) { Items = ReadItems(data, ref pos, sequenceEnd, itemsExplicit), UndefinedLength = length == Undefined });
            }
            else if (length == Undefined)
            {
                // Encapsulated pixel data: the fragments are kept as they are, delimiter included.
                int start = pos;
                while (pos + 8 <= end)
                {
                    ushort element = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos + 2));
                    uint fragment = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(pos + 4));
                    pos += 8 + (element == 0xE0DD ? 0 : (int)fragment);
                    if (element == 0xE0DD)
                    {
                        break;
                    }
                }

                dataset.Add(new DicomElement(tag, vr, data[start..pos]) { UndefinedLength = true });
            }
            else
            {
                dataset.Add(new DicomElement(tag, vr, data[pos..(pos + (int)length)]));
                pos += (int)length;
            }
        }
    }

    private static List<DicomDataset> ReadItems(byte[] data, ref int pos, int end, bool explicitVr)
    {
        var items = new List<DicomDataset>();
        while (pos + 8 <= end)
        {
            ushort element = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos + 2));
            uint length = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(pos + 4));
            pos += 8;
            if (element == 0xE0DD)
            {
                break;
            }

            var item = new DicomDataset { UndefinedLengthItem = length == Undefined };
            ReadInto(item, data, ref pos, length == Undefined ? end : pos + (int)length, explicitVr);
            items.Add(item);
        }

        return items;
    }

    /// <summary>
    /// Writes the data set at the stream's position; onItem hears where each sequence item starts,
    /// counted from the start of the stream.
    /// </summary>
    public static void Write(MemoryStream stream, DicomDataset dataset, bool explicitVr, Action<DicomDataset, long>? onItem = null)
    {
        foreach (var element in dataset.Elements)
        {
            if (element.Items is not null)
            {
                long lengthAt = WriteHeader(stream, element.Tag, "SQ", explicitVr, 0);
                long start = stream.Position;
                foreach (var item in element.Items)
                {
                    onItem?.Invoke(item, stream.Position);
                    WriteTag(stream, DicomTag.Item);
                    long itemLengthAt = stream.Position;
                    WriteUInt32(stream, item.UndefinedLengthItem ? Undefined : 0);
                    long itemStart = stream.Position;
                    Write(stream, item, explicitVr, onItem);
                    if (item.UndefinedLengthItem)
                    {
                        WriteTag(stream, DicomTag.ItemDelimitationItem);
                        WriteUInt32(stream, 0);
                    }
                    else
                    {
                        Patch(stream, itemLengthAt, stream.Position - itemStart);
                    }
                }

                if (element.UndefinedLength)
                {
                    Patch(stream, lengthAt, Undefined);
                    WriteTag(stream, DicomTag.SequenceDelimitationItem);
                    WriteUInt32(stream, 0);
                }
                else
                {
                    Patch(stream, lengthAt, stream.Position - start);
                }
            }
            else
            {
                WriteHeader(stream, element.Tag, element.VR, explicitVr, element.UndefinedLength ? Undefined : (uint)element.Value.Length);
                stream.Write(element.Value);
            }
        }
    }

    private static long WriteHeader(MemoryStream stream, DicomTag tag, string vr, bool explicitVr, uint length)
    {
        WriteTag(stream, tag);
        if (!explicitVr)
        {
            long at = stream.Position;
            WriteUInt32(stream, length);
            return at;
        }

        stream.Write(DicomDataset.TextEncoding.GetBytes(vr));
        if (LongVrs.Contains(vr))
        {
            stream.Write([0, 0]);
            long at = stream.Position;
            WriteUInt32(stream, length);
            return at;
        }

        Span<byte> shortLength = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(shortLength, (ushort)length);
        stream.Write(shortLength);
        return -1;
    }

    private static void WriteTag(MemoryStream stream, DicomTag tag)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt16LittleEndian(bytes, tag.Group);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes[2..], tag.Element);
        stream.Write(bytes);
    }

    private static void WriteUInt32(MemoryStream stream, uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
        stream.Write(bytes);
    }

    private static void Patch(MemoryStream stream, long at, long value)
    {
        long end = stream.Position;
        stream.Position = at;
        WriteUInt32(stream, (uint)value);
        stream.Position = end;
    }

    public static byte[] ToBytes(DicomDataset dataset, bool explicitVr)
    {
        using var stream = new MemoryStream();
        Write(stream, dataset, explicitVr);
        return stream.ToArray();
    }
}
