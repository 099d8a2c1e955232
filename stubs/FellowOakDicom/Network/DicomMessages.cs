// Stand-in for the fo-dicom package (not served by any reachable registry): the DIMSE-C requests
// and responses the program uses (PS3.7 9.3).
namespace FellowOakDicom.Network;

/// <summary>
/// Builds DIMSE-C command sets for outgoing requests and wraps each received command and data set
/// as a typed response. Each response goes to the request's OnResponseReceived callback, which also
/// tells the caller whether more responses follow. C-STORE requests come the other way, decoded
/// from a received message into a DicomFile.
/// </summary>
public abstract class DicomRequest
{
    internal const string Verification = "1.2.840.10008.1.1";
    internal const string StudyRootFind = "1.2.840.10008.5.1.4.1.2.2.1";
    internal const string StudyRootMove = "1.2.840.10008.5.1.4.1.2.2.2";
    internal const string StudyRootGet = "1.2.840.10008.5.1.4.1.2.2.3";

    private protected DicomRequest(string sopClassUid, ushort commandField, DicomDataset? dataset)
    {
        SOPClassUID = sopClassUid;
        CommandField = commandField;
        Dataset = dataset;
    }

    public DicomDataset? Dataset { get; }

    internal string SOPClassUID { get; }

    internal ushort CommandField { get; }

    internal ushort MessageID { get; set; }

    internal virtual DicomDataset BuildCommand()
    {
        var command = new DicomDataset();
        command.AddOrUpdate(DicomTag.AffectedSOPClassUID, SOPClassUID);
        command.SetUShort(DicomTag.CommandField, CommandField);
        command.SetUShort(DicomTag.MessageID, MessageID);
        if (CommandField != 0x0030)
        {
            command.SetUShort(DicomTag.Priority, 0);
        }

        return command;
    }

    /// <summary>Hands a response on to the request's callback; true when it was the final one.</summary>
    internal abstract bool HandleResponse(DicomDataset command, DicomDataset? dataset);

    private protected static DicomDataset QueryDataset(DicomQueryRetrieveLevel level) =>
        new DicomDataset().AddOrUpdate(DicomTag.QueryRetrieveLevel, level.ToString().ToUpperInvariant());
}

public abstract class DicomResponse
{
    private protected DicomResponse(DicomStatus status, DicomDataset? dataset, DicomDataset command)
    {
        Status = status;
        Dataset = dataset;
        Command = command;
    }

    public DicomStatus Status { get; }

    public DicomDataset? Dataset { get; }

    internal DicomDataset Command { get; }

    private protected static DicomDataset ResponseCommand(string sopClassUid, ushort commandField, ushort respondedTo, DicomStatus status)
    {
        var command = new DicomDataset();
        command.AddOrUpdate(DicomTag.AffectedSOPClassUID, sopClassUid);
        command.SetUShort(DicomTag.CommandField, (ushort)(commandField | 0x8000));
        command.SetUShort(DicomTag.MessageIDBeingRespondedTo, respondedTo);
        command.SetUShort(DicomTag.Status, status.Code);
        return command;
    }

    internal static DicomStatus StatusOf(DicomDataset command) => DicomStatus.Lookup(command.GetUShort(DicomTag.Status) ?? 0xC000);
}

/// <summary>A response that reports retrieve sub-operation counts (C-MOVE, C-GET).</summary>
public abstract class DicomRetrieveResponse : DicomResponse
{
    private protected DicomRetrieveResponse(DicomDataset command, DicomDataset? dataset)
        : base(StatusOf(command), dataset, command)
    {
    }

    public int Completed => Command.GetUShort(DicomTag.NumberOfCompletedSuboperations) ?? 0;

    public int Remaining => Command.GetUShort(DicomTag.NumberOfRemainingSuboperations) ?? 0;

    public int Failures => Command.GetUShort(DicomTag.NumberOfFailedSuboperations) ?? 0;

    public int Warnings => Command.GetUShort(DicomTag.NumberOfWarningSuboperations) ?? 0;
}

public sealed class DicomCEchoRequest : DicomRequest
{
    public DicomCEchoRequest()
        : base(Verification, 0x0030, null)
    {
    }

    public Action<DicomCEchoRequest, DicomCEchoResponse>? OnResponseReceived { get; set; }

    internal override bool HandleResponse(DicomDataset command, DicomDataset? dataset)
    {
        OnResponseReceived?.Invoke(this, new DicomCEchoResponse(command));
        return true;
    }
}

public sealed class DicomCEchoResponse : DicomResponse
{
    public DicomCEchoResponse(DicomCEchoRequest request, DicomStatus status)
        : base(status, null, ResponseCommand(request.SOPClassUID, 0x0030, request.MessageID, status))
    {
    }

    internal DicomCEchoResponse(DicomDataset command)
        : base(StatusOf(command), null, command)
    {
    }
}

public sealed class DicomCFindRequest : DicomRequest
{
    /// <summary>
    /// Always uses the Study Root find model whatever the level; fo-dicom switches to the Patient
    /// Root model for the Patient level.
    /// </summary>
    public DicomCFindRequest(DicomQueryRetrieveLevel level)
        : base(StudyRootFind, 0x0020, QueryDataset(level))
    {
    }

    public new DicomDataset Dataset => base.Dataset!;

    public Action<DicomCFindRequest, DicomCFindResponse>? OnResponseReceived { get; set; }

    internal override bool HandleResponse(DicomDataset command, DicomDataset? dataset)
    {
        var response = new DicomCFindResponse(command, dataset);
        OnResponseReceived?.Invoke(this, response);
        return response.Status != DicomStatus.Pending;
    }
}

public sealed class DicomCFindResponse : DicomResponse
{
    internal DicomCFindResponse(DicomDataset command, DicomDataset? dataset)
        : base(StatusOf(command), dataset, command)
    {
    }
}

public sealed class DicomCMoveRequest : DicomRequest
{
    private readonly string _destinationAe;

    public DicomCMoveRequest(string destinationAe, string studyInstanceUid)
        : base(StudyRootMove, 0x0021, QueryDataset(DicomQueryRetrieveLevel.Study).AddOrUpdate(DicomTag.StudyInstanceUID, studyInstanceUid))
    {
        _destinationAe = destinationAe;
    }

    public Action<DicomCMoveRequest, DicomCMoveResponse>? OnResponseReceived { get; set; }

    internal override DicomDataset BuildCommand()
    {
        var command = base.BuildCommand();
        command.AddOrUpdate(DicomTag.MoveDestination, _destinationAe);
        return command;
    }

    internal override bool HandleResponse(DicomDataset command, DicomDataset? dataset)
    {
        var response = new DicomCMoveResponse(command, dataset);
        OnResponseReceived?.Invoke(this, response);
        return response.Status != DicomStatus.Pending;
    }
}

public sealed class DicomCMoveResponse : DicomRetrieveResponse
{
    internal DicomCMoveResponse(DicomDataset command, DicomDataset? dataset)
        : base(command, dataset)
    {
    }
}

public sealed class DicomCGetRequest : DicomRequest
{
    public DicomCGetRequest(string studyInstanceUid)
        : base(StudyRootGet, 0x0010, QueryDataset(DicomQueryRetrieveLevel.Study).AddOrUpdate(DicomTag.StudyInstanceUID, studyInstanceUid))
    {
    }

    public Action<DicomCGetRequest, DicomCGetResponse>? OnResponseReceived { get; set; }

    internal override bool HandleResponse(DicomDataset command, DicomDataset? dataset)
    {
        var response = new DicomCGetResponse(command, dataset);
        OnResponseReceived?.Invoke(this, response);
        return response.Status != DicomStatus.Pending;
    }
}

public sealed class DicomCGetResponse : DicomRetrieveResponse
{
    internal DicomCGetResponse(DicomDataset command, DicomDataset? dataset)
        : base(command, dataset)
    {
    }
}

/// <summary>An incoming C-STORE request: the instance as a file, in the syntax it arrived in.</summary>
public sealed class DicomCStoreRequest
{
    /// <summary>The request a received C-STORE message carries, its data set decoded in the context's syntax.</summary>
    internal DicomCStoreRequest(DimseMessage message, DicomTransferSyntax syntax)
    {
        Command = message.Command;
        var dataset = DicomFile.DecodeDataset(message.Data ?? [], 0, syntax, out byte[]? opaque);
        var meta = new DicomDataset();
        meta.AddOrUpdate(DicomTag.MediaStorageSOPClassUID, Command.GetString(DicomTag.AffectedSOPClassUID));
        meta.AddOrUpdate(DicomTag.MediaStorageSOPInstanceUID, Command.GetString(DicomTag.AffectedSOPInstanceUID));
        File = new DicomFile(dataset, meta, opaque);
        SOPInstanceUID = new DicomUID(Command.GetString(DicomTag.AffectedSOPInstanceUID));
    }

    public DicomFile File { get; }

    public DicomUID SOPInstanceUID { get; }

    internal DicomDataset Command { get; }
}

public sealed class DicomCStoreResponse : DicomResponse
{
    public DicomCStoreResponse(DicomCStoreRequest request, DicomStatus status)
        : base(status, null, StoreResponseCommand(request, status))
    {
    }

    private static DicomDataset StoreResponseCommand(DicomCStoreRequest request, DicomStatus status)
    {
        var command = ResponseCommand(request.Command.GetString(DicomTag.AffectedSOPClassUID), 0x0001, request.Command.GetUShort(DicomTag.MessageID) ?? 0, status);
        command.AddOrUpdate(DicomTag.AffectedSOPInstanceUID, request.SOPInstanceUID.UID);
        return command;
    }
}
