// Stand-in for the fo-dicom package (not served by any reachable registry): transfer syntaxes
// (PS3.5 10) and UIDs.
namespace FellowOakDicom;

public sealed class DicomTransferSyntax : IEquatable<DicomTransferSyntax>
{
    public static readonly DicomTransferSyntax ImplicitVRLittleEndian = new("1.2.840.10008.1.2", explicitVr: false);
    public static readonly DicomTransferSyntax ExplicitVRLittleEndian = new("1.2.840.10008.1.2.1", explicitVr: true);
    internal static readonly DicomTransferSyntax DeflatedExplicitVRLittleEndian = new("1.2.840.10008.1.2.1.99", explicitVr: true);
    internal static readonly DicomTransferSyntax ExplicitVRBigEndian = new("1.2.840.10008.1.2.2", explicitVr: true);

    private DicomTransferSyntax(string uid, bool explicitVr)
    {
        UID = new DicomUID(uid);
        IsExplicitVR = explicitVr;
    }

    public DicomUID UID { get; }

    internal bool IsExplicitVR { get; }

    /// <summary>Deflated and big-endian data sets are kept as raw bytes and written back as they are.</summary>
    internal bool IsOpaque => Equals(DeflatedExplicitVRLittleEndian) || Equals(ExplicitVRBigEndian);

    /// <summary>
    /// The syntax with this UID. Every syntax not named here (the compressed ones) encodes its
    /// data set in Explicit VR Little Endian.
    /// </summary>
    public static DicomTransferSyntax Lookup(DicomUID uid) => Parse(uid.UID);

    internal static DicomTransferSyntax Parse(string uid) =>
        new[] { ImplicitVRLittleEndian, ExplicitVRLittleEndian, DeflatedExplicitVRLittleEndian, ExplicitVRBigEndian }
            .FirstOrDefault(ts => ts.UID.UID == uid) ?? new DicomTransferSyntax(uid, explicitVr: true);

    public bool Equals(DicomTransferSyntax? other) => other is not null && other.UID.UID == UID.UID;

    public override bool Equals(object? obj) => Equals(obj as DicomTransferSyntax);

    public override int GetHashCode() => UID.UID.GetHashCode();

    public static bool operator ==(DicomTransferSyntax? left, DicomTransferSyntax? right) => Equals(left, right);

    public static bool operator !=(DicomTransferSyntax? left, DicomTransferSyntax? right) => !Equals(left, right);

    public override string ToString() => UID.UID;
}

public sealed class DicomUID
{
    public DicomUID(string uid) => UID = uid;

    public string UID { get; }

    /// <summary>A new UID under the 2.25 root (PS3.5 B.2), from a random UUID.</summary>
    internal static DicomUID Generate() =>
        new("2.25." + new System.Numerics.BigInteger(Guid.NewGuid().ToByteArray().Append((byte)0).ToArray()));

    public override string ToString() => UID;
}
