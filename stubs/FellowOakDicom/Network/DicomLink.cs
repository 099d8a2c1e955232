// Stand-in for the fo-dicom package (not served by any reachable registry): the upper layer PDUs
// (PS3.8 9.3) and DIMSE messages carried in P-DATA-TF fragments (PS3.7 6.3, PS3.8 E).
using System.Buffers.Binary;
using System.Text;

namespace FellowOakDicom.Network;

/// <summary>
/// Frames upper-layer PDUs over a stream and splits or joins DIMSE messages across P-DATA-TF
/// fragments. A semaphore serializes writes so that concurrent senders cannot interleave PDUs. The
/// static helpers build and read A-ASSOCIATE items for DicomAssociation. fo-dicom has no public
/// counterpart to these types, so nothing here mirrors its API.
/// </summary>
internal sealed record DimseMessage(byte PresentationContextId, DicomDataset Command, byte[]? Data)
{
    public ushort CommandField => Command.GetUShort(DicomTag.CommandField) ?? 0;
}

internal sealed class DicomLink
{
    public const byte AssociateRq = 0x01, AssociateAc = 0x02, AssociateRj = 0x03, PData = 0x04, ReleaseRq = 0x05, ReleaseRp = 0x06, Abort = 0x07;
    public const uint OwnMaxPdu = 65536;
    public const string ApplicationContext = "1.2.840.10008.3.1.1.1";

    private readonly Stream _stream;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public DicomLink(Stream stream) => _stream = stream;

    /// <summary>The largest P-DATA-TF the peer takes; 0 means no limit.</summary>
    public uint PeerMaxPdu { get; set; } = 16384;

    /// <summary>The type and body of the last PDU that was not P-DATA-TF.</summary>
    public (byte Type, byte[] Body) LastControl { get; private set; }

    public async Task WritePduAsync(byte type, byte[] body, CancellationToken cancellationToken)
    {
        byte[] header = new byte[6];
        header[0] = type;
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(2), (uint)body.Length);
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
            await _stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<(byte Type, byte[] Body)> ReadPduAsync(CancellationToken cancellationToken)
    {
        byte[] header = new byte[6];
        await _stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        byte[] body = new byte[BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(2))];
        await _stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
        return (header[0], body);
    }

    /// <summary>Sends a command (always Implicit VR Little Endian) and its data set, if any.</summary>
    public async Task SendMessageAsync(byte presentationContextId, DicomDataset command, DicomDataset? data, DicomTransferSyntax syntax, CancellationToken cancellationToken)
    {
        command.SetUShort(DicomTag.CommandDataSetType, data is null ? (ushort)0x0101 : (ushort)0x0001);
        command.Remove(DicomTag.CommandGroupLength);
        command.SetUInt(DicomTag.CommandGroupLength, (uint)DicomCodec.ToBytes(command, explicitVr: false).Length);
        await SendFragmentsAsync(presentationContextId, DicomCodec.ToBytes(command, explicitVr: false), isCommand: true, cancellationToken).ConfigureAwait(false);
        if (data is not null)
        {
            await SendFragmentsAsync(presentationContextId, DicomCodec.ToBytes(data, syntax.IsExplicitVR), isCommand: false, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task SendFragmentsAsync(byte presentationContextId, byte[] bytes, bool isCommand, CancellationToken cancellationToken)
    {
        int max = (int)(PeerMaxPdu == 0 ? OwnMaxPdu : Math.Min(PeerMaxPdu, OwnMaxPdu)) - 6;
        int offset = 0;
        do
        {
            int length = Math.Min(max, bytes.Length - offset);
            bool last = offset + length == bytes.Length;
            byte[] pdv = new byte[6 + length];
            BinaryPrimitives.WriteUInt32BigEndian(pdv, (uint)(length + 2));
            pdv[4] = presentationContextId;
            pdv[5] = (byte)((isCommand ? 0x01 : 0x00) | (last ? 0x02 : 0x00));
            bytes.AsSpan(offset, length).CopyTo(pdv.AsSpan(6));
            await WritePduAsync(PData, pdv, cancellationToken).ConfigureAwait(false);
            offset += length;
        }
        while (offset < bytes.Length);
    }

    /// <summary>
    /// Reads the next whole message; null when another kind of PDU arrives (see LastControl).
    /// Data set bytes stay encoded, since their syntax depends on the presentation context.
    /// </summary>
    public async Task<DimseMessage?> ReadMessageAsync(CancellationToken cancellationToken)
    {
        var command = new MemoryStream();
        var data = new MemoryStream();
        DicomDataset? parsedCommand = null;
        byte contextId = 0;
        while (true)
        {
            var (type, body) = await ReadPduAsync(cancellationToken).ConfigureAwait(false);
            if (type != PData)
            {
                LastControl = (type, body);
                return null;
            }

            for (int pos = 0; pos + 6 <= body.Length;)
            {
                int length = (int)BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(pos));
                contextId = body[pos + 4];
                byte control = body[pos + 5];
                ((control & 0x01) != 0 ? command : data).Write(body, pos + 6, length - 2);
                pos += 4 + length;
                if ((control & 0x03) == 0x03)
                {
                    byte[] commandBytes = command.ToArray();
                    parsedCommand = DicomCodec.Read(commandBytes, 0, commandBytes.Length, explicitVr: false);
                    if (parsedCommand.GetUShort(DicomTag.CommandDataSetType) == 0x0101)
                    {
                        return new DimseMessage(contextId, parsedCommand, null);
                    }
                }
                else if ((control & 0x03) == 0x02 && parsedCommand is not null)
                {
                    return new DimseMessage(contextId, parsedCommand, data.ToArray());
                }
            }
        }
    }

    public static void WriteItem(MemoryStream stream, byte type, byte[] content)
    {
        stream.WriteByte(type);
        stream.WriteByte(0);
        Span<byte> length = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)content.Length);
        stream.Write(length);
        stream.Write(content);
    }

    public static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

    /// <summary>The variable items of an A-ASSOCIATE-RQ or -AC after its fixed 68-byte part.</summary>
    public static IEnumerable<(byte Type, byte[] Content)> Items(byte[] body, int offset)
    {
        while (offset + 4 <= body.Length)
        {
            int length = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(offset + 2));
            yield return (body[offset], body[(offset + 4)..(offset + 4 + length)]);
            offset += 4 + length;
        }
    }

    /// <summary>The fixed part of an A-ASSOCIATE-RQ or -AC: version, AE titles, reserved bytes.</summary>
    public static void WriteAssociateHeader(MemoryStream stream, string calledAe, string callingAe)
    {
        stream.Write([0x00, 0x01, 0x00, 0x00]);
        stream.Write(Ascii(calledAe.PadRight(16)[..16]));
        stream.Write(Ascii(callingAe.PadRight(16)[..16]));
        stream.Write(new byte[32]);
        WriteItem(stream, 0x10, Ascii(ApplicationContext));
    }

    /// <summary>User information: maximum length, implementation class UID, then any extra sub-items.</summary>
    public static void WriteUserInformation(MemoryStream stream, IEnumerable<byte[]> extraSubItems)
    {
        var user = new MemoryStream();
        byte[] max = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(max, OwnMaxPdu);
        WriteItem(user, 0x51, max);
        WriteItem(user, 0x52, Ascii(DicomFile.ImplementationClassUid));
        foreach (byte[] subItem in extraSubItems)
        {
            user.Write(subItem);
        }

        WriteItem(stream, 0x50, user.ToArray());
    }

    /// <summary>The peer's maximum length from a user information item.</summary>
    public static uint? ReadMaxPdu(byte[] userInformation) =>
        Items(userInformation, 0).Where(i => i.Type == 0x51 && i.Content.Length == 4)
            .Select(i => (uint?)BinaryPrimitives.ReadUInt32BigEndian(i.Content)).FirstOrDefault();

    public static string Text(byte[] bytes) => Encoding.ASCII.GetString(bytes).Trim(' ', '\0');
}
