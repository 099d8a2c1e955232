// Stand-in for the fo-dicom package (not served by any reachable registry): an SCU that opens one
// association for its queued requests, answers C-STORE sub-operations on it, then releases it.
using System.Net.Sockets;
using FellowOakDicom.Network.Tls;

namespace FellowOakDicom.Network.Client;

/// <summary>
/// This stub has only the abort mode, and SendAsync never reads its cancellationMode argument.
/// fo-dicom also offers ImmediatelyReleaseAssociation.
/// </summary>
public enum DicomClientCancellationMode
{
    /// <summary>On cancellation, send an A-ABORT and close the connection.</summary>
    ImmediatelyAbortAssociation,
}

public interface IDicomClient
{
    /// <summary>Extra contexts to propose, such as storage contexts with the SCP role for C-GET.</summary>
    List<DicomPresentationContext> AdditionalPresentationContexts { get; }

    /// <summary>Answers C-STORE requests the peer sends on this association.</summary>
    Func<DicomCStoreRequest, Task<DicomCStoreResponse>>? OnCStoreRequest { get; set; }

    Task AddRequestAsync(DicomRequest request);

    Task SendAsync(CancellationToken cancellationToken = default, DicomClientCancellationMode cancellationMode = DicomClientCancellationMode.ImmediatelyAbortAssociation);
}

public static class DicomClientFactory
{
    public static IDicomClient Create(string host, int port, bool useTls, string callingAe, string calledAe) =>
        new DicomClient(host, port, useTls ? new DefaultTlsInitiator() : null, callingAe, calledAe);

    public static IDicomClient Create(string host, int port, ITlsInitiator tlsInitiator, string callingAe, string calledAe) =>
        new DicomClient(host, port, tlsInitiator, callingAe, calledAe);
}

internal sealed class DicomClient(string host, int port, ITlsInitiator? tls, string callingAe, string calledAe) : IDicomClient
{
    private readonly List<DicomRequest> _requests = new();
    private ushort _nextMessageId = 1;

    public List<DicomPresentationContext> AdditionalPresentationContexts { get; } = new();

    public Func<DicomCStoreRequest, Task<DicomCStoreResponse>>? OnCStoreRequest { get; set; }

    public Task AddRequestAsync(DicomRequest request)
    {
        _requests.Add(request);
        return Task.CompletedTask;
    }

    public async Task SendAsync(CancellationToken cancellationToken = default, DicomClientCancellationMode cancellationMode = DicomClientCancellationMode.ImmediatelyAbortAssociation)
    {
        var requests = _requests.ToList();
        _requests.Clear();
        using var tcp = new TcpClient();
        Stream? stream = null;
        bool associated = false;
        // Cancelling sends an A-ABORT once associated, then closes the connection, which ends any
        // pending read or write.
        using var abort = cancellationToken.Register(() =>
        {
            try
            {
                if (associated)
                {
                    stream?.Write([DicomLink.Abort, 0, 0, 0, 0, 4, .. DicomAssociation.AbortBody(0, 0)]);
                }
            }
            catch (Exception)
            {
                // The connection is being closed anyway.
            }

            tcp.Dispose();
        });

        try
        {
            await tcp.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);
            stream = tcp.GetStream();
            if (tls is not null)
            {
                stream = await tls.InitiateTlsAsync(stream, host, cancellationToken).ConfigureAwait(false);
            }

            var link = new DicomLink(stream);
            var association = Propose(requests);
            await link.WritePduAsync(DicomLink.AssociateRq, association.ToRequest(), cancellationToken).ConfigureAwait(false);
            var (type, body) = await link.ReadPduAsync(cancellationToken).ConfigureAwait(false);
            if (type != DicomLink.AssociateAc)
            {
                // A rejected association raises a plain DicomNetworkException carrying the reason
                // text, whereas fo-dicom raises its own DicomAssociationRejectedException.
                throw new DicomNetworkException(type == DicomLink.AssociateRj
                    ? DicomAssociation.DescribeReject(body)
                    : $"Association request to {calledAe} at {host}:{port} was aborted.");
            }

            association.ApplyAccept(body);
            link.PeerMaxPdu = association.PeerMaxPdu;
            associated = true;
            foreach (var request in requests)
            {
                await RunRequestAsync(link, association, request, cancellationToken).ConfigureAwait(false);
            }

            await link.WritePduAsync(DicomLink.ReleaseRq, new byte[4], cancellationToken).ConfigureAwait(false);
            while ((await link.ReadPduAsync(cancellationToken).ConfigureAwait(false)).Type != DicomLink.ReleaseRp)
            {
            }
        }
        catch (Exception) when (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }
    }

    private DicomAssociation Propose(List<DicomRequest> requests)
    {
        var association = new DicomAssociation(calledAe, callingAe);
        byte id = 1;
        foreach (string sopClass in requests.Select(r => r.SOPClassUID).Distinct())
        {
            association.PresentationContexts.Add(new DicomPresentationContext(id, sopClass,
                [DicomTransferSyntax.ExplicitVRLittleEndian, DicomTransferSyntax.ImplicitVRLittleEndian]));
            id += 2;
        }

        foreach (var context in AdditionalPresentationContexts)
        {
            context.ID = id;
            association.PresentationContexts.Add(context);
            id += 2;
        }

        return association;
    }

    private async Task RunRequestAsync(DicomLink link, DicomAssociation association, DicomRequest request, CancellationToken cancellationToken)
    {
        var context = association.PresentationContexts.FirstOrDefault(c => c.AbstractSyntax.UID == request.SOPClassUID && c.AcceptedTransferSyntax is not null)
            ?? throw new DicomNetworkException($"{calledAe} accepted no presentation context for SOP class {request.SOPClassUID}.");
        request.MessageID = _nextMessageId++;
        await link.SendMessageAsync(context.ID, request.BuildCommand(), request.Dataset, context.AcceptedTransferSyntax!, cancellationToken).ConfigureAwait(false);
        while (true)
        {
            var message = await link.ReadMessageAsync(cancellationToken).ConfigureAwait(false)
                ?? throw new DicomNetworkException(link.LastControl.Type == DicomLink.Abort
                    ? $"{calledAe} aborted the association."
                    : $"{calledAe} sent an unexpected PDU of type {link.LastControl.Type}.");
            var syntax = association.PresentationContexts.FirstOrDefault(c => c.ID == message.PresentationContextId)?.AcceptedTransferSyntax
                ?? DicomTransferSyntax.ImplicitVRLittleEndian;
            if (message.CommandField == 0x0001)
            {
                await AnswerStoreAsync(link, message, syntax, cancellationToken).ConfigureAwait(false);
                continue;
            }

            DicomDataset? dataset = message.Data is null ? null : DicomFile.DecodeDataset(message.Data, 0, syntax, out _);
            if (message.Command.GetUShort(DicomTag.MessageIDBeingRespondedTo) == request.MessageID && request.HandleResponse(message.Command, dataset))
            {
                return;
            }
        }
    }

    private async Task AnswerStoreAsync(DicomLink link, DimseMessage message, DicomTransferSyntax syntax, CancellationToken cancellationToken)
    {
        var request = new DicomCStoreRequest(message, syntax);
        DicomCStoreResponse response;
        try
        {
            response = OnCStoreRequest is null
                ? new DicomCStoreResponse(request, DicomStatus.ProcessingFailure)
                : await OnCStoreRequest(request).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            response = new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
        }

        await link.SendMessageAsync(message.PresentationContextId, response.Command, null, syntax, cancellationToken).ConfigureAwait(false);
    }
}

public sealed class DicomNetworkException(string message) : Exception(message);
