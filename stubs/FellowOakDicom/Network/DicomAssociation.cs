// Stand-in for the fo-dicom package (not served by any reachable registry): presentation contexts
// and the A-ASSOCIATE negotiation (PS3.8 9.3.2, 9.3.3; role selection PS3.7 D.3.3.4).
namespace FellowOakDicom.Network;

/// <summary>
/// Models presentation contexts and the association, and converts them to and from A-ASSOCIATE item
/// bytes. ParseRequest and ApplyAccept read the contexts and the peer's maximum length from
/// received bodies. ToRequest and ToAccept write them out, adding role selection sub-items only for
/// contexts flagged ProposeScpRole. In this stub the storage category has only Image, unlike
/// fo-dicom, which also lists categories such as presentation states and structured reports.
/// </summary>
public enum DicomStorageCategory
{
    Image,
}

public enum DicomQueryRetrieveLevel
{
    Patient,
    Study,
    Series,
    Image,
}

public sealed class DicomPresentationContext
{
    internal const byte Accepted = 0, AbstractSyntaxNotSupported = 3, TransferSyntaxesNotSupported = 4;

    /// <summary>Common image storage SOP classes (PS3.4 B.5).</summary>
    private static readonly string[] ImageStorageClasses =
    [
        "1.2.840.10008.5.1.4.1.1.1", "1.2.840.10008.5.1.4.1.1.1.1", "1.2.840.10008.5.1.4.1.1.1.1.1", "1.2.840.10008.5.1.4.1.1.1.2",
        "1.2.840.10008.5.1.4.1.1.2", "1.2.840.10008.5.1.4.1.1.2.1", "1.2.840.10008.5.1.4.1.1.4", "1.2.840.10008.5.1.4.1.1.4.1",
        "1.2.840.10008.5.1.4.1.1.6.1", "1.2.840.10008.5.1.4.1.1.3.1", "1.2.840.10008.5.1.4.1.1.7", "1.2.840.10008.5.1.4.1.1.12.1",
        "1.2.840.10008.5.1.4.1.1.12.2", "1.2.840.10008.5.1.4.1.1.20", "1.2.840.10008.5.1.4.1.1.128", "1.2.840.10008.5.1.4.1.1.481.1",
    ];

    private readonly List<DicomTransferSyntax> _proposed;

    internal DicomPresentationContext(byte id, string abstractSyntax, IEnumerable<DicomTransferSyntax> proposed)
    {
        ID = id;
        AbstractSyntax = new DicomUID(abstractSyntax);
        _proposed = proposed.ToList();
    }

    public byte ID { get; internal set; }

    public DicomUID AbstractSyntax { get; }

    internal byte Result { get; set; } = AbstractSyntaxNotSupported;

    internal DicomTransferSyntax? AcceptedTransferSyntax { get; set; }

    /// <summary>Proposed with the SCP role, so the peer may send C-STORE requests on it (C-GET).</summary>
    internal bool ProposeScpRole { get; init; }

    /// <summary>
    /// Ignores category and returns contexts for a fixed list of 16 image storage classes, each
    /// with ID 0; fo-dicom chooses the storage classes by the category given.
    /// </summary>
    public static List<DicomPresentationContext> GetScpRolePresentationContextsFromStorageUids(
        DicomStorageCategory category,
        params DicomTransferSyntax[] transferSyntaxes) =>
        ImageStorageClasses.Select(uid => new DicomPresentationContext(0, uid, transferSyntaxes) { ProposeScpRole = true }).ToList();

    public IEnumerable<DicomTransferSyntax> GetTransferSyntaxes() => _proposed;

    /// <summary>Accepts the first of the given syntaxes that was proposed; false when none was.</summary>
    public bool AcceptTransferSyntaxes(params DicomTransferSyntax[] acceptedTransferSyntaxes)
    {
        AcceptedTransferSyntax = acceptedTransferSyntaxes.FirstOrDefault(_proposed.Contains);
        Result = AcceptedTransferSyntax is null ? TransferSyntaxesNotSupported : Accepted;
        return AcceptedTransferSyntax is not null;
    }

    internal byte[] ToRequestItem()
    {
        var content = new MemoryStream();
        content.Write([ID, 0, 0, 0]);
        DicomLink.WriteItem(content, 0x30, DicomLink.Ascii(AbstractSyntax.UID));
        foreach (var syntax in _proposed)
        {
            DicomLink.WriteItem(content, 0x40, DicomLink.Ascii(syntax.UID.UID));
        }

        return content.ToArray();
    }

    internal byte[] ToAcceptItem()
    {
        var content = new MemoryStream();
        content.Write([ID, 0, Result, 0]);
        DicomLink.WriteItem(content, 0x40, DicomLink.Ascii((AcceptedTransferSyntax ?? _proposed.FirstOrDefault() ?? DicomTransferSyntax.ImplicitVRLittleEndian).UID.UID));
        return content.ToArray();
    }

    internal byte[] ToRoleSelectionItem()
    {
        var content = new MemoryStream();
        byte[] uid = DicomLink.Ascii(AbstractSyntax.UID);
        content.Write([(byte)(uid.Length >> 8), (byte)uid.Length]);
        content.Write(uid);
        content.Write([0, 1]);
        var item = new MemoryStream();
        DicomLink.WriteItem(item, 0x54, content.ToArray());
        return item.ToArray();
    }
}

public sealed class DicomAssociation
{
    internal DicomAssociation(string calledAe, string callingAe)
    {
        CalledAE = calledAe;
        CallingAE = callingAe;
    }

    public string CalledAE { get; }

    public string CallingAE { get; }

    public List<DicomPresentationContext> PresentationContexts { get; } = new();

    internal uint PeerMaxPdu { get; set; }

    internal static DicomAssociation ParseRequest(byte[] body)
    {
        var association = new DicomAssociation(DicomLink.Text(body[4..20]), DicomLink.Text(body[20..36]));
        foreach (var (type, content) in DicomLink.Items(body, 68))
        {
            if (type == 0x20)
            {
                var subItems = DicomLink.Items(content, 4).ToList();
                association.PresentationContexts.Add(new DicomPresentationContext(
                    content[0],
                    DicomLink.Text(subItems.First(i => i.Type == 0x30).Content),
                    subItems.Where(i => i.Type == 0x40).Select(i => DicomTransferSyntax.Parse(DicomLink.Text(i.Content)))));
            }
            else if (type == 0x50)
            {
                association.PeerMaxPdu = DicomLink.ReadMaxPdu(content) ?? 0;
            }
        }

        return association;
    }

    internal byte[] ToRequest()
    {
        var body = new MemoryStream();
        DicomLink.WriteAssociateHeader(body, CalledAE, CallingAE);
        foreach (var context in PresentationContexts)
        {
            DicomLink.WriteItem(body, 0x20, context.ToRequestItem());
        }

        DicomLink.WriteUserInformation(body, PresentationContexts.Where(c => c.ProposeScpRole).Select(c => c.ToRoleSelectionItem()));
        return body.ToArray();
    }

    internal byte[] ToAccept()
    {
        var body = new MemoryStream();
        DicomLink.WriteAssociateHeader(body, CalledAE, CallingAE);
        foreach (var context in PresentationContexts)
        {
            DicomLink.WriteItem(body, 0x21, context.ToAcceptItem());
        }

        DicomLink.WriteUserInformation(body, []);
        return body.ToArray();
    }

    /// <summary>Applies an A-ASSOCIATE-AC: each context's result and syntax, and the peer's maximum length.</summary>
    internal void ApplyAccept(byte[] body)
    {
        foreach (var (type, content) in DicomLink.Items(body, 68))
        {
            if (type == 0x21 && PresentationContexts.FirstOrDefault(c => c.ID == content[0]) is { } context)
            {
                context.Result = content[2];
                var syntax = DicomLink.Items(content, 4).FirstOrDefault(i => i.Type == 0x40);
                context.AcceptedTransferSyntax = context.Result == DicomPresentationContext.Accepted && syntax.Content is not null
                    ? DicomTransferSyntax.Parse(DicomLink.Text(syntax.Content))
                    : null;
            }
            else if (type == 0x50)
            {
                PeerMaxPdu = DicomLink.ReadMaxPdu(content) ?? 0;
            }
        }
    }

    internal static string DescribeReject(byte[] body) =>
        $"Association rejected (result {body[1]}, source {body[2]}, reason {body[3]}).";

    internal static byte[] AbortBody(byte source, byte reason) => [0, 0, source, reason];
}
