/*
 * Wraps the DICOM client behind IDicomQueryClient with a timed C-ECHO connectivity check and
 * study- and series-level C-FIND queries exposed as async streams. Each query registers a callback
 * that pushes Pending responses into an unbounded channel and starts the send without awaiting it.
 * It then yields records as they arrive, and the background send completes the channel when it
 * ends, which stops the enumeration. Every call builds a new client through TlsDicomClientFactory.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using FellowOakDicom;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Infrastructure.Dicom;

public sealed class DicomClientAdapter : IDicomQueryClient
{
    public DicomClientAdapter()
    {
        // Runs when the adapter is constructed, so it comes before any client is created by the
        // methods below.
        DicomEnvironment.EnsureInitialized();
    }

    public async Task<EchoResult> EchoAsync(PacsNode node, TimeSpan timeout, CancellationToken cancellationToken)
    {
        IDicomClient client = CreateClient(node);
        // Set only by the response callback, so it stays false if no response arrives or the
        // status is not Success.
        var succeeded = false;

        var echo = new DicomCEchoRequest
        {
            OnResponseReceived = (_, response) =>
                succeeded = response.Status == DicomStatus.Success
        };

        using var timeoutCts = new CancellationTokenSource(timeout);
        // The linked token fires on either caller cancellation or the timeout, and the catch
        // filters below use it to tell the two apart.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
        var stopwatch = Stopwatch.StartNew();

        try
        {
            await client.AddRequestAsync(echo).ConfigureAwait(false);
            await client.SendAsync(linkedCts.Token).ConfigureAwait(false);
            stopwatch.Stop();

            return succeeded
                ? EchoResult.Ok(stopwatch.Elapsed)
                : EchoResult.Failed(stopwatch.Elapsed, "The remote node responded but did not return a Success status.");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller did not cancel, so the timeout caused it; caller
            // cancellation still propagates. A timeout of 2.5 seconds is reported as "2.5s", and
            // 10 seconds as "10s".
            stopwatch.Stop();
            return EchoResult.Failed(stopwatch.Elapsed, $"Connection to {node.Host}:{node.Port} timed out after {timeout.TotalSeconds:0.#}s.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            stopwatch.Stop();
            // Other failures become a failed result carrying the exception message rather than
            // being thrown.
            return EchoResult.Failed(stopwatch.Elapsed, ex.Message);
        }
    }

    public async IAsyncEnumerable<StudyRecord> FindStudiesAsync(
        PacsNode node,
        QueryCriteria criteria,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var channel = Channel.CreateUnbounded<StudyRecord>();
        DicomCFindRequest find = DicomMapping.BuildStudyQuery(criteria);
        find.OnResponseReceived = (_, response) =>
        {
            // Only Pending responses carry match datasets; the final Success response ends the
            // query without adding a record.
            if (response.Status == DicomStatus.Pending && response.Dataset is not null)
            {
                channel.Writer.TryWrite(DicomMapping.ToStudyRecord(node.Id, response.Dataset));
            }
        };

        IDicomClient client = CreateClient(node);
        await client.AddRequestAsync(find).ConfigureAwait(false);

        // Left unawaited so records can be yielded while responses are still arriving.
        Task sendTask = RunSendAsync(client, channel, cancellationToken);

        await foreach (StudyRecord study in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            yield return study;
        }

        // Awaited after the channel drains so any exception from the send reaches the caller.
        await sendTask.ConfigureAwait(false);
    }

    public async IAsyncEnumerable<SeriesRecord> FindSeriesAsync(
        PacsNode node,
        string studyInstanceUid,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var channel = Channel.CreateUnbounded<SeriesRecord>();
        DicomCFindRequest find = DicomMapping.BuildSeriesQuery(studyInstanceUid);
        find.OnResponseReceived = (_, response) =>
        {
            if (response.Status == DicomStatus.Pending && response.Dataset is not null)
            {
                channel.Writer.TryWrite(DicomMapping.ToSeriesRecord(response.Dataset));
            }
        };

        IDicomClient client = CreateClient(node);
        await client.AddRequestAsync(find).ConfigureAwait(false);

        Task sendTask = RunSendAsync(client, channel, cancellationToken);

        await foreach (SeriesRecord series in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            yield return series;
        }

        await sendTask.ConfigureAwait(false);
    }

    private static async Task RunSendAsync<T>(IDicomClient client, Channel<T> channel, CancellationToken cancellationToken)
    {
        try
        {
            await client.SendAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs in finally so the channel completes even when the send fails or is cancelled;
            // otherwise ReadAllAsync would wait indefinitely.
            channel.Writer.TryComplete();
        }
    }

    private static IDicomClient CreateClient(PacsNode node) =>
        TlsDicomClientFactory.Create(node);
}
