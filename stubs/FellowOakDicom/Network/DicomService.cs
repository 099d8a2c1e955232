// Stand-in for the fo-dicom package (not served by any reachable registry): a TCP server that runs
// one service object per association, handing events to the provider interfaces (PS3.8 9, PS3.7 9).
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace FellowOakDicom.Network;

/// <summary>
/// Accepts TCP connections and runs one DicomService per connection. RunAsync reads the
/// A-ASSOCIATE-RQ and hands it to the provider, then answers each DIMSE message in turn until a
/// release, an abort or a closed stream. It reports the close to the provider before disposing the
/// stream.
/// </summary>
public enum DicomAbortSource : byte
{
    ServiceUser = 0,
    ServiceProvider = 2,
}

public enum DicomAbortReason : byte
{
    NotSpecified = 0,
    UnexpectedPDU = 2,
}

public interface INetworkStream : IDisposable
{
    Stream AsStream();
}

/// <summary>What a service needs from its host besides the stream; this stand-in needs nothing more.</summary>
public sealed class DicomServiceDependencies
{
}

public interface IDicomServiceProvider
{
    Task OnReceiveAssociationRequestAsync(DicomAssociation association);

    Task OnReceiveAssociationReleaseRequestAsync();

    void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason);

    /// <summary>exception is null when the peer closed the connection in order.</summary>
    void OnConnectionClosed(Exception exception);
}

public interface IDicomCEchoProvider
{
    Task<DicomCEchoResponse> OnCEchoRequestAsync(DicomCEchoRequest request);
}

public interface IDicomCStoreProvider
{
    Task<DicomCStoreResponse> OnCStoreRequestAsync(DicomCStoreRequest request);

    Task OnCStoreRequestExceptionAsync(string tempFileName, Exception e);
}

public abstract class DicomService
{
    private readonly INetworkStream _stream;
    private readonly DicomLink _link;
    private DicomAssociation? _association;

    /// <summary>
    /// The encoding, logger and dependencies are ignored here; fo-dicom uses them when decoding
    /// text and for logging.
    /// </summary>
    protected DicomService(INetworkStream stream, Encoding fallbackEncoding, ILogger logger, DicomServiceDependencies dependencies)
    {
        _stream = stream;
        _link = new DicomLink(stream.AsStream());
    }

    public object? UserState { get; set; }

    protected Task SendAssociationAcceptAsync(DicomAssociation association)
    {
        _association = association;
        _link.PeerMaxPdu = association.PeerMaxPdu;
        return _link.WritePduAsync(DicomLink.AssociateAc, association.ToAccept(), CancellationToken.None);
    }

    protected Task SendAssociationReleaseResponseAsync() =>
        _link.WritePduAsync(DicomLink.ReleaseRp, new byte[4], CancellationToken.None);

    /// <summary>Serves one association from its request to its release, abort or close.</summary>
    internal async Task RunAsync(CancellationToken cancellationToken)
    {
        var provider = (IDicomServiceProvider)this;
        Exception? failure = null;
        try
        {
            var (type, body) = await _link.ReadPduAsync(cancellationToken).ConfigureAwait(false);
            if (type != DicomLink.AssociateRq)
            {
                await _link.WritePduAsync(DicomLink.Abort, DicomAssociation.AbortBody(2, (byte)DicomAbortReason.UnexpectedPDU), cancellationToken).ConfigureAwait(false);
                return;
            }

            await provider.OnReceiveAssociationRequestAsync(DicomAssociation.ParseRequest(body)).ConfigureAwait(false);
            while (await _link.ReadMessageAsync(cancellationToken).ConfigureAwait(false) is { } message)
            {
                var response = await DispatchAsync(message).ConfigureAwait(false);
                var context = _association!.PresentationContexts.First(c => c.ID == message.PresentationContextId);
                await _link.SendMessageAsync(message.PresentationContextId, response.Command, response.Dataset,
                    context.AcceptedTransferSyntax ?? DicomTransferSyntax.ImplicitVRLittleEndian, cancellationToken).ConfigureAwait(false);
            }

            var (controlType, controlBody) = _link.LastControl;
            if (controlType == DicomLink.ReleaseRq)
            {
                await provider.OnReceiveAssociationReleaseRequestAsync().ConfigureAwait(false);
            }
            else if (controlType == DicomLink.Abort)
            {
                provider.OnReceiveAbort((DicomAbortSource)controlBody[2], (DicomAbortReason)controlBody[3]);
            }
        }
        catch (Exception ex)
        {
            failure = ex is EndOfStreamException ? null : ex;
        }
        finally
        {
            provider.OnConnectionClosed(failure!);
            _stream.Dispose();
        }
    }

    /// <summary>
    /// Only C-ECHO and C-STORE reach a provider here, and any other command gets Unrecognized
    /// Operation; fo-dicom also dispatches to other providers, such as those for C-FIND and C-MOVE.
    /// </summary>
    private async Task<DicomResponse> DispatchAsync(DimseMessage message)
    {
        var command = message.Command;
        if (message.CommandField == 0x0030 && this is IDicomCEchoProvider echo)
        {
            return await echo.OnCEchoRequestAsync(new DicomCEchoRequest { MessageID = command.GetUShort(DicomTag.MessageID) ?? 0 }).ConfigureAwait(false);
        }

        if (message.CommandField == 0x0001 && this is IDicomCStoreProvider store && message.Data is not null)
        {
            var context = _association!.PresentationContexts.First(c => c.ID == message.PresentationContextId);
            var syntax = context.AcceptedTransferSyntax ?? DicomTransferSyntax.ImplicitVRLittleEndian;
            var request = new DicomCStoreRequest(message, syntax);
            try
            {
                return await store.OnCStoreRequestAsync(request).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The file name is always empty here because the data set stays in memory;
                // fo-dicom passes the temporary file it received the instance into.
                await store.OnCStoreRequestExceptionAsync(string.Empty, ex).ConfigureAwait(false);
                return new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
            }
        }

        return new UnsupportedResponse(command);
    }

    private sealed class UnsupportedResponse(DicomDataset request)
        : DicomResponse(DicomStatus.UnrecognizedOperation, null, ResponseCommand(
            request.GetString(DicomTag.AffectedSOPClassUID),
            request.GetUShort(DicomTag.CommandField) ?? 0,
            request.GetUShort(DicomTag.MessageID) ?? 0,
            DicomStatus.UnrecognizedOperation))
    {
    }
}

public interface IDicomServer : IDisposable
{
    int Port { get; }
}

public static class DicomServerFactory
{
    /// <summary>
    /// Listens on the port and serves each association with a new T. A port that cannot be bound
    /// is traced, not thrown: the server then serves nothing.
    /// </summary>
    public static IDicomServer Create<T>(int port, object? userState = null)
        where T : DicomService, IDicomServiceProvider
    {
        return new DicomServer<T>(port, userState);
    }

    private sealed class DicomServer<T> : IDicomServer
        where T : DicomService, IDicomServiceProvider
    {
        private readonly TcpListener _listener;
        private readonly CancellationTokenSource _stop = new();
        private readonly object? _userState;

        public DicomServer(int port, object? userState)
        {
            Port = port;
            _userState = userState;
            _listener = new TcpListener(IPAddress.Any, port);
            try
            {
                _listener.Start();
                _ = AcceptLoopAsync();
            }
            catch (SocketException ex)
            {
                System.Diagnostics.Trace.TraceWarning($"DICOM server could not listen on port {port}: {ex.Message}");
            }
        }

        public int Port { get; }

        private async Task AcceptLoopAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
                {
                    return;
                }

                var service = (T)Activator.CreateInstance(typeof(T), new TcpNetworkStream(client), Encoding.Latin1, NullLogger.Instance, new DicomServiceDependencies())!;
                service.UserState = _userState;
                _ = Task.Run(() => service.RunAsync(_stop.Token));
            }
        }

        public void Dispose()
        {
            _stop.Cancel();
            _listener.Stop();
        }
    }

    private sealed class TcpNetworkStream(TcpClient client) : INetworkStream
    {
        public Stream AsStream() => client.GetStream();

        public void Dispose() => client.Dispose();
    }
}
