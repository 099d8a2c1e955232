using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Application;

/// <summary>
/// Orchestrates C-FIND queries against one or more PACS nodes in parallel, guarding against
/// unbounded queries and isolating per-node failures so one slow/failed node never
/// blocks results from the others.
/// </summary>
public sealed class QueryService
{
    private readonly IDicomQueryClient _dicomQueryClient;
    private readonly ILogger<QueryService> _logger;

    /// <summary>
    /// How long a single node's C-FIND is allowed to produce no <em>new</em> response before that
    /// node is treated as unresponsive. The deadline is reset on every
    /// response received, so it bounds a stall rather than the total duration — a busy PACS that
    /// just takes a while to drain a large result set is unaffected, while an unreachable or
    /// hung PACS (e.g. no TCP backlog on a reachable host, where the OS gives no connection
    /// refusal) no longer leaves the pending query spinning forever. Overridable via the
    /// constructor for testing.
    /// </summary>
    private static readonly TimeSpan DefaultPerNodeTimeout = TimeSpan.FromSeconds(30);

    private readonly TimeSpan _perNodeTimeout;

    public QueryService(IDicomQueryClient dicomQueryClient, ILogger<QueryService>? logger = null, TimeSpan? perNodeTimeout = null)
    {
        _dicomQueryClient = dicomQueryClient;
        _logger = logger ?? NullLogger<QueryService>.Instance;
        _perNodeTimeout = perNodeTimeout ?? DefaultPerNodeTimeout;
    }

    /// <summary>
    /// Runs a query against every node in <paramref name="nodes"/> concurrently and returns one
    /// <see cref="NodeQueryResult"/> per node — successful or failed — without letting any single
    /// node's failure abort the others.
    /// </summary>
    /// <param name="confirmEmptyCriteria">
    /// Must be <c>true</c> to proceed when <paramref name="criteria"/> is empty; the
    /// caller is expected to obtain explicit user confirmation before setting this.
    /// </param>
    /// <exception cref="InvalidOperationException">
    /// Thrown when <paramref name="criteria"/> is empty and <paramref name="confirmEmptyCriteria"/>
    /// is <c>false</c>.
    /// </exception>
    public async Task<IReadOnlyList<NodeQueryResult>> QueryAsync(
        IReadOnlyCollection<PacsNode> nodes,
        QueryCriteria criteria,
        bool confirmEmptyCriteria = false,
        CancellationToken cancellationToken = default)
    {
        // The guard runs before any node is contacted, so an unconfirmed empty query never reaches
        // a PACS, even when nodes is empty.
        if (criteria.IsEmpty() && !confirmEmptyCriteria)
        {
            throw new InvalidOperationException(
                "Query criteria is empty. Confirm the unbounded query before proceeding.");
        }

        // Each node's query drains an async stream of StudyRecords into a list.
        var tasks = nodes.Select(node => QuerySingleNodeAsync(node, criteria, cancellationToken));
        // Task.WhenAll keeps the input order, so the returned list lines up one-to-one with the
        // enumeration order of nodes. The Select is lazy and is enumerated only here, so every
        // node's query starts at this point.
        return await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the C-FIND for one node and drains the stream into a single
    /// <see cref="NodeQueryResult"/>, converting any thrown fault (network error, refused
    /// association, malformed request, or the stall timeout) into a failed result rather than
    /// propagating it — so other nodes in the same query are unaffected.
    ///
    /// <para>
    /// <b>Stall timeout.</b> A linked CTS bounds how long the node may go *between*
    /// responses, and it is re-armed once per yielded study, so it is an idle/inactivity watchdog
    /// rather than a total-duration cap: a PACS that is slow to stream a large result set is still
    /// making progress and is never cut off, whereas one that accepts a connection but never
    /// answers (no connection refused — the silent failure case) has gone idle and is abandoned after
    /// <see cref="_perNodeTimeout"/>. When the watchdog fires the linked token is cancelled
    /// and control lands here.
    /// </para>
    /// </summary>
    private async Task<NodeQueryResult> QuerySingleNodeAsync(
        PacsNode node,
        QueryCriteria criteria,
        CancellationToken cancellationToken)
    {
        // Link the caller's token with a timeout token we control, so the user can still cancel the
        // query while a stalled per-node query can also be timed out on its own.
        var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // The first arm covers the time up to the first study, which includes association
            // setup. A node that never yields anything gets exactly one timeout window before it
            // is abandoned.
            timeoutCts.CancelAfter(_perNodeTimeout);

            // Materialise the whole result set into a list, then hand back a single result with the
            // full study list. A "succeeded" node with an empty list is a distinct outcome from a
            // "failed" node, but neither aborts other nodes' results.
            var studies = new List<StudyRecord>();
            try
            {
                await foreach (var study in _dicomQueryClient
                                   .FindStudiesAsync(node, criteria, timeoutCts.Token)
                                   .ConfigureAwait(false))
                {
                    // A fresh response arrived, so the node is responding — push the stall
                    // deadline out rather than holding the (possibly pre-first-study) budget.
                    timeoutCts.CancelAfter(_perNodeTimeout);
                    studies.Add(study);

                    // MaxResults caps the per-node result set. Stop consuming once we have enough
                    // so the stream is disposed rather than draining an arbitrarily large PACS response.
                    if (criteria.MaxResults is { } max && studies.Count >= max)
                    {
                        // Breaking out of await foreach disposes the enumerator, which ends the
                        // client's stream early. A MaxResults of 0 or less still keeps one study,
                        // because the check runs after the Add.
                        break;
                    }
                }

                _logger.LogInformation(
                    "Query against node {NodeId} succeeded with {StudyCount} studies.",
                    node.Id, studies.Count);

                // An empty list is still returned as Ok, which callers must keep distinct from
                // Failed.
                return NodeQueryResult.Ok(node.Id, studies);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Our stall timeout fired (the caller did NOT cancel). If any studies already
                // arrived, keep them and return them — the rows received before the stall are
                // real data. If nothing arrived at all, return a FAILED result with a clear timeout
                // reason so the user can tell the PACS is unreachable/unresponsive rather than just slow.
                if (studies.Count > 0)
                {
                    _logger.LogWarning(
                        "Query against node {NodeId} received no further responses for {TimeoutSeconds} second(s); returning the {StudyCount} studies received before it stalled.",
                        node.Id, _perNodeTimeout.TotalSeconds, studies.Count);
                    // A stall after partial data is reported as success, so callers cannot tell a
                    // truncated list from a complete one by outcome alone.
                    return NodeQueryResult.Ok(node.Id, studies);
                }

                _logger.LogWarning(
                    "Query against node {NodeId} timed out after {TimeoutSeconds} second(s) with no response.",
                    node.Id, _perNodeTimeout.TotalSeconds);

                return NodeQueryResult.Failed(
                    node.Id,
                    $"Query timed out after {_perNodeTimeout.TotalSeconds:0} second(s) with no response. The PACS may be unreachable or unresponsive.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning("Query against node {NodeId} failed: {Error}", node.Id, ex.Message);
                return NodeQueryResult.Failed(node.Id, ex.Message);
            }
        }
        finally
        {
            // The token source is disposed only after the stream loop has ended, so no CancelAfter
            // call inside the loop can hit a disposed source.
            timeoutCts.Dispose();
        }
    }

    /// <summary>
    /// Queries the series belonging to a study on a single node (the drill-in). Drains the
    /// client's async stream into a list, consistent with the node-level query above.
    /// </summary>
    public async Task<IReadOnlyList<SeriesRecord>> QuerySeriesAsync(
        PacsNode node,
        string studyInstanceUid,
        CancellationToken cancellationToken = default)
    {
        var series = new List<SeriesRecord>();
        // There is no stall timeout or fault isolation here, unlike the node query. Any client
        // exception or cancellation reaches the caller directly.
        await foreach (var record in _dicomQueryClient
                           .FindSeriesAsync(node, studyInstanceUid, cancellationToken)
                           .ConfigureAwait(false))
        {
            series.Add(record);
        }

        return series;
    }
}
