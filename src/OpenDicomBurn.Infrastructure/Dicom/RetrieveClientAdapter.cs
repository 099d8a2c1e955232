/*
 * Retrieves one study from a PACS node into a staging directory by C-MOVE or C-GET and condenses
 * the final response into a RetrieveOutcome. For C-MOVE, the node sends instances over a separate
 * association served by the shared StoreScpHost, which routes this study UID into staging for the
 * duration of the call. For C-GET, instances arrive on the same association and are written by the
 * client's own C-STORE handler. Both operations report each response as progress and keep only the
 * last one for evaluation.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FellowOakDicom;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain;
using OpenDicomBurn.Domain.Jobs;
using OpenDicomBurn.Domain.Storage;

namespace OpenDicomBurn.Infrastructure.Dicom;

public sealed class RetrieveClientAdapter : IRetrieveClient
{
    private readonly string _localAeTitle;
    /// <summary>
    /// The shared store listener that receives C-MOVE sub-operations; this adapter only registers
    /// and releases study routes on it.
    /// </summary>
    private readonly StoreScpHost _storeScpHost;

    public RetrieveClientAdapter(string localAeTitle, StoreScpHost storeScpHost)
    {
        DicomEnvironment.EnsureInitialized();
        _localAeTitle = localAeTitle;
        _storeScpHost = storeScpHost;
    }

    public async Task<RetrieveOutcome> MoveAsync(
        PacsNode node,
        string studyInstanceUid,
        string stagingDirectory,
        IProgress<RetrieveProgress>? progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(stagingDirectory);
        int received = 0;
        using IDisposable registration = _storeScpHost.RegisterStudy(
            studyInstanceUid,
            stagingDirectory,
            _ => Interlocked.Increment(ref received));

        // The study registration above is a using declaration, so routing ends when the method
        // returns or throws.
        IDicomClient client = TlsDicomClientFactory.Create(node);
        // The node sends the instances to the AE title given here, so it has to reach this
        // application's store listener.
        DicomCMoveRequest request = new(_localAeTitle, studyInstanceUid);
        DicomCMoveResponse? lastResponse = null;
        // Each response overwrites the previous one, so Evaluate sees only the totals from the
        // final response.
        request.OnResponseReceived = (_, response) =>
        {
            lastResponse = response;
            progress?.Report(new RetrieveProgress(response.Completed, response.Remaining, response.Failures, response.Warnings));
        };

        await client.AddRequestAsync(request).ConfigureAwait(false);
        // Cancelling aborts the association immediately instead of waiting for the retrieve to
        // finish.
        await client.SendAsync(cancellationToken, DicomClientCancellationMode.ImmediatelyAbortAssociation).ConfigureAwait(false);

        return Evaluate(lastResponse, "C-MOVE");
    }

    public async Task<RetrieveOutcome> GetAsync(
        PacsNode node,
        string studyInstanceUid,
        string stagingDirectory,
        IProgress<RetrieveProgress>? progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(stagingDirectory);
        IDicomClient client = TlsDicomClientFactory.Create(node);
        // C-GET delivers instances back over this association, so SCP-role contexts are offered
        // for image storage classes in Implicit and Explicit VR Little Endian only.
        client.AdditionalPresentationContexts.AddRange(
            DicomPresentationContext.GetScpRolePresentationContextsFromStorageUids(
                DicomStorageCategory.Image,
                DicomTransferSyntax.ImplicitVRLittleEndian,
                DicomTransferSyntax.ExplicitVRLittleEndian));

        client.OnCStoreRequest = async storeRequest =>
        {
            // The file is named after the sanitized SOP Instance UID (length argument 100) plus
            // .dcm.
            string fileName = PathSanitizer.SanitizeSegment(storeRequest.SOPInstanceUID.UID, 100) + ".dcm";
            await storeRequest.File.SaveAsync(Path.Combine(stagingDirectory, fileName)).ConfigureAwait(false);
            return new DicomCStoreResponse(storeRequest, DicomStatus.Success);
        };

        DicomCGetRequest request = new(studyInstanceUid);
        DicomCGetResponse? lastResponse = null;
        request.OnResponseReceived = (_, response) =>
        {
            lastResponse = response;
            progress?.Report(new RetrieveProgress(response.Completed, response.Remaining, response.Failures, response.Warnings));
        };

        await client.AddRequestAsync(request).ConfigureAwait(false);
        await client.SendAsync(cancellationToken, DicomClientCancellationMode.ImmediatelyAbortAssociation).ConfigureAwait(false);

        return Evaluate(lastResponse, "C-GET");
    }

    /// <summary>
    /// Rules: no response fails with zero counts, and zero completed with any failure or a
    /// non-success status fails with that status. Any failures after some successes still fail but
    /// keep both counts; warnings never affect the result. For example, Completed 10 and Failures 2
    /// gives a failure reading "completed with 2 failed sub-operation(s)". Completed 0 with Success
    /// and no failures gives Ok(0).
    /// </summary>
    private static RetrieveOutcome Evaluate(DicomCMoveResponse? response, string operationName)
    {
        if (response is null)
        {
            return RetrieveOutcome.Failed("No response received from PACS for " + operationName + " request.", 0, 0);
        }

        if (response.Completed == 0 && (response.Failures > 0 || response.Status != DicomStatus.Success))
        {
            return RetrieveOutcome.Failed($"{operationName} failed: {response.Status}", response.Completed, response.Failures);
        }

        if (response.Failures > 0)
        {
            return RetrieveOutcome.Failed($"{operationName} completed with {response.Failures} failed sub-operation(s).", response.Completed, response.Failures);
        }

        return RetrieveOutcome.Ok(response.Completed);
    }

    /// <summary>
    /// Applies the same rules as the C-MOVE overload to a C-GET response.
    /// </summary>
    private static RetrieveOutcome Evaluate(DicomCGetResponse? response, string operationName)
    {
        if (response is null)
        {
            return RetrieveOutcome.Failed("No response received from PACS for " + operationName + " request.", 0, 0);
        }

        if (response.Completed == 0 && (response.Failures > 0 || response.Status != DicomStatus.Success))
        {
            return RetrieveOutcome.Failed($"{operationName} failed: {response.Status}", response.Completed, response.Failures);
        }

        if (response.Failures > 0)
        {
            return RetrieveOutcome.Failed($"{operationName} completed with {response.Failures} failed sub-operation(s).", response.Completed, response.Failures);
        }

        return RetrieveOutcome.Ok(response.Completed);
    }
}
