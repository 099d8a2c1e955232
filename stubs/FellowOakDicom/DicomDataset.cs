// Stand-in for the fo-dicom package (not served by any reachable registry): a data set of
// elements kept as little-endian value bytes, sequences as nested data sets (PS3.5 7).
using System.Globalization;
using System.Text;

namespace FellowOakDicom;

/// <summary>One element: its value bytes, or its sequence items, or raw encapsulated fragments.</summary>
internal sealed class DicomElement
{
    public DicomElement(DicomTag tag, string vr, byte[] value)
    {
        Tag = tag;
        VR = vr;
        Value = value;
    }

    public DicomTag Tag { get; }

    public string VR { get; }

    /// <summary>Value bytes; for encapsulated pixel data, every fragment item and the delimiter.</summary>
    public byte[] Value { get; }

    /// <summary>Set for SQ elements.</summary>
    public List<DicomDataset>? Items { get; init; }

    /// <summary>The element was read with undefined length (a sequence or encapsulated pixel data).</summary>
    public bool UndefinedLength { get; init; }

    public bool IsEncapsulated => Items is null && UndefinedLength;
}

public sealed class DicomDataset
{
    internal static readonly Encoding TextEncoding = Encoding.Latin1;

    private readonly SortedDictionary<uint, DicomElement> _elements = new();

    public DicomDataset()
    {
    }

    internal DicomDataset(DicomTransferSyntax syntax) => InternalTransferSyntax = syntax;

    /// <summary>The transfer syntax the data set was read in, or is to be written in.</summary>
    public DicomTransferSyntax InternalTransferSyntax { get; internal set; } = DicomTransferSyntax.ExplicitVRLittleEndian;

    /// <summary>Set on a sequence item read with undefined length, so it is written back the same way.</summary>
    internal bool UndefinedLengthItem { get; set; }

    internal IEnumerable<DicomElement> Elements => _elements.Values;

    /// <summary>
    /// Sets a text element; several values are joined with '\', no value gives an empty element
    /// (a universal match in a query).
    /// </summary>
    public DicomDataset AddOrUpdate(DicomTag tag, params string[] values)
    {
        string text = string.Join('\\', values);
        if (text.Length % 2 == 1)
        {
            text += tag.VR == "UI" ? '\0' : ' ';
        }

        Add(new DicomElement(tag, tag.VR, TextEncoding.GetBytes(text)));
        return this;
    }

    /// <summary>
    /// The first value of a text element, padding trimmed; the default when the element is absent
    /// or empty.
    /// </summary>
    public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue)
    {
        if (!TryGetValues(tag, out string[] values) || values.Length == 0 || values[0].Length == 0)
        {
            return defaultValue;
        }

        return (T)Convert.ChangeType(values[0], typeof(T), CultureInfo.InvariantCulture);
    }

    /// <summary>The values of a text element split on '\'; throws when the element is absent.</summary>
    public T[] GetValues<T>(DicomTag tag) =>
        TryGetValues(tag, out T[] values) ? values : throw new DicomDataException($"Tag {tag} not found in data set.");

    /// <summary>The values of a text element split on '\'; false when the element is absent.</summary>
    public bool TryGetValues<T>(DicomTag tag, out T[] values)
    {
        if (!_elements.TryGetValue(tag.Key, out var element))
        {
            values = [];
            return false;
        }

        string text = TextEncoding.GetString(element.Value).TrimEnd(' ', '\0');
        values = text.Length == 0
            ? []
            : text.Split('\\').Select(v => (T)Convert.ChangeType(v.Trim(' ', '\0'), typeof(T), CultureInfo.InvariantCulture)).ToArray();
        return true;
    }

    internal bool Contains(DicomTag tag) => _elements.ContainsKey(tag.Key);

    internal void Add(DicomElement element) => _elements[element.Tag.Key] = element;

    internal void Remove(DicomTag tag) => _elements.Remove(tag.Key);

    internal void SetUShort(DicomTag tag, ushort value) =>
        Add(new DicomElement(tag, "US", BitConverter.GetBytes(value)));

    internal void SetUInt(DicomTag tag, uint value) =>
        Add(new DicomElement(tag, "UL", BitConverter.GetBytes(value)));

    internal void AddSequence(DicomTag tag, List<DicomDataset> items) =>
        Add(new DicomElement(tag, "SQ", []) { Items = items });

    internal ushort? GetUShort(DicomTag tag) =>
        _elements.TryGetValue(tag.Key, out var element) && element.Value.Length >= 2 ? BitConverter.ToUInt16(element.Value, 0) : null;

    internal string GetString(DicomTag tag) => GetSingleValueOrDefault(tag, string.Empty);

    /// <summary>Copies the elements of one group or of all groups but one into a new data set.</summary>
    internal DicomDataset Copy(Func<DicomTag, bool> keep)
    {
        var copy = new DicomDataset(InternalTransferSyntax);
        foreach (var element in Elements.Where(e => keep(e.Tag)))
        {
            copy.Add(element);
        }

        return copy;
    }
}

public sealed class DicomDataException(string message) : Exception(message);
