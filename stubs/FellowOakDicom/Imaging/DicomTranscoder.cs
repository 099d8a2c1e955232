// Stand-in for the fo-dicom package (not served by any reachable registry): transcoding between
// Implicit and Explicit VR Little Endian. No compression codec is available here.
namespace FellowOakDicom.Imaging.Codec;

public sealed class DicomTranscoder
{
    private readonly DicomTransferSyntax _from;
    private readonly DicomTransferSyntax _to;

    public DicomTranscoder(DicomTransferSyntax inputSyntax, DicomTransferSyntax outputSyntax)
    {
        _from = inputSyntax;
        _to = outputSyntax;
    }

    /// <summary>
    /// Values are held as little-endian bytes with their VR, so moving between the two
    /// uncompressed little-endian syntaxes only changes how the elements are framed.
    /// </summary>
    public DicomFile Transcode(DicomFile file)
    {
        DicomTransferSyntax[] supported = [DicomTransferSyntax.ImplicitVRLittleEndian, DicomTransferSyntax.ExplicitVRLittleEndian];
        if (!supported.Contains(_from) || !supported.Contains(_to))
        {
            throw new NotSupportedException($"No codec is available here to transcode from {_from} to {_to}.");
        }

        var dataset = file.Dataset.Copy(_ => true);
        dataset.InternalTransferSyntax = _to;
        return new DicomFile(dataset, file.FileMetaInfo);
    }
}
