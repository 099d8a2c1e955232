/*
 * Answers C-ECHO and C-STORE requests, routing each stored instance by its StudyInstanceUID
 * through the route dictionary passed in as server user state. Associations accept whatever
 * transfer syntaxes the caller proposes. A matched instance is saved into its study's staging
 * directory under a .dcm name built from its SOP Instance UID, and only then is the study's
 * callback notified.
 */
using System.Collections.Concurrent;
using System.Text;
using FellowOakDicom;
using FellowOakDicom.Network;
using OpenDicomBurn.Domain.Storage;

namespace OpenDicomBurn.Infrastructure.Dicom;

/// <summary>
/// DICOM StoreSCP service provider.
///
/// The server-wide user state is a ConcurrentDictionary keyed by StudyInstanceUID mapping to the
/// staging directory and the callback to invoke per instance. Each incoming C-STORE MUST carry a
/// StudyInstanceUID that is in that dictionary; otherwise it is rejected (ProcessingFailure).
/// </summary>
public sealed class StoreScpProvider : DicomService, IDicomServiceProvider, IDicomCEchoProvider, IDicomCStoreProvider
{
    public StoreScpProvider(
        INetworkStream stream,
        Encoding fallbackEncoding,
        Microsoft.Extensions.Logging.ILogger logger,
        DicomServiceDependencies dependencies)
        : base(stream, fallbackEncoding, logger, dependencies)
    {
    }

    public Task OnReceiveAssociationRequestAsync(DicomAssociation association)
    {
        foreach (var pc in association.PresentationContexts)
        {
            // Every context accepts all of its proposed syntaxes, so no context is rejected on
            // transfer syntax.
            pc.AcceptTransferSyntaxes(pc.GetTransferSyntaxes().ToArray());
        }
        return SendAssociationAcceptAsync(association);
    }

    public Task OnReceiveAssociationReleaseRequestAsync() => SendAssociationReleaseResponseAsync();

    public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason) { }

    public void OnConnectionClosed(Exception exception) { }

    public Task<DicomCEchoResponse> OnCEchoRequestAsync(DicomCEchoRequest request) =>
        Task.FromResult(new DicomCEchoResponse(request, DicomStatus.Success));

    public async Task<DicomCStoreResponse> OnCStoreRequestAsync(DicomCStoreRequest request)
    {
        // The cast relies on the server having been created with this dictionary as its user
        // state.
        var routes = (ConcurrentDictionary<string, StoreScpContext>)UserState!;
        // A dataset without the tag falls back to string.Empty as the lookup key.
        var studyUid = request.File.Dataset.GetSingleValueOrDefault<string>(DicomTag.StudyInstanceUID, string.Empty);
        if (!routes.TryGetValue(studyUid, out var context))
        {
            return new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
        }

        // The directory is created before saving because the route may name one that does not yet
        // exist.
        Directory.CreateDirectory(context.StagingDirectory);
        var fileName = PathSanitizer.SanitizeSegment(request.SOPInstanceUID.UID, 100) + ".dcm";
        await request.File.SaveAsync(Path.Combine(context.StagingDirectory, fileName)).ConfigureAwait(false);

        // Runs after the save finishes, so the callback sees a file already on disk.
        context.OnInstanceReceived(request.SOPInstanceUID.UID);

        return new DicomCStoreResponse(request, DicomStatus.Success);
    }

    public Task OnCStoreRequestExceptionAsync(string tempFileName, Exception e) => Task.CompletedTask;
}
