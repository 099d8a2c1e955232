// Stand-in for the fo-dicom package (not served by any reachable registry): DIMSE status codes
// (PS3.7 Annex C).
namespace FellowOakDicom.Network;

public sealed class DicomStatus : IEquatable<DicomStatus>
{
    public static readonly DicomStatus Success = new(0x0000, "Success");
    public static readonly DicomStatus Pending = new(0xFF00, "Pending");
    public static readonly DicomStatus ProcessingFailure = new(0x0110, "Processing failure");
    internal static readonly DicomStatus UnrecognizedOperation = new(0x0211, "Unrecognized operation");

    private static readonly Dictionary<ushort, string> Names = new()
    {
        [0x0122] = "SOP class not supported",
        [0xA801] = "Move destination unknown",
        [0xA900] = "Identifier does not match SOP class",
        [0xB000] = "Sub-operations complete, one or more failures",
        [0xFE00] = "Cancel",
        [0xFF01] = "Pending (optional keys not supported)",
    };

    private DicomStatus(ushort code, string name)
    {
        Code = code;
        Name = name;
    }

    public ushort Code { get; }

    internal string Name { get; }

    internal bool IsPending => Code is 0xFF00 or 0xFF01;

    internal static DicomStatus Lookup(ushort code) => code switch
    {
        0x0000 => Success,
        0xFF00 => Pending,
        0x0110 => ProcessingFailure,
        _ => new DicomStatus(code, Names.TryGetValue(code, out var name) ? name
            : code is >= 0xA700 and <= 0xA7FF ? "Out of resources"
            : code is >= 0xC000 and <= 0xCFFF ? "Unable to process"
            : code == 0x0001 || (code & 0xF000) == 0xB000 ? "Warning"
            : "Failure"),
    };

    /// <summary>Both pending codes equal Pending; any other status equals the one with its code.</summary>
    public bool Equals(DicomStatus? other) =>
        other is not null && (other.Code == Code || (other.IsPending && IsPending));

    public override bool Equals(object? obj) => Equals(obj as DicomStatus);

    public override int GetHashCode() => IsPending ? 0xFF00 : Code;

    public static bool operator ==(DicomStatus? left, DicomStatus? right) => Equals(left, right);

    public static bool operator !=(DicomStatus? left, DicomStatus? right) => !Equals(left, right);

    public override string ToString() => $"{Name} [0x{Code:X4}]";
}
