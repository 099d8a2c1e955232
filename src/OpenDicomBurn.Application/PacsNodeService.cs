using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using OpenDicomBurn.Application.Abstractions;

using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Application;

/// <summary>
/// Manages PACS node configurations: validates uniqueness, persists a node, and tests connectivity via a C-ECHO through the injected
/// <see cref="IDicomQueryClient" />.
/// </summary>
public sealed class PacsNodeService {
    /// <summary>
    /// The timeout used for a connection test when the caller doesn't supply one.
    /// </summary>
    public static readonly TimeSpan DefaultEchoTimeout = TimeSpan.FromSeconds(5);

    private readonly IPacsNodeRepository _repository;
    private readonly IDicomQueryClient _dicomQueryClient;
    private readonly ILogger<PacsNodeService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="PacsNodeService" /> class.
    /// </summary>
    /// <param name="repository">The pacs node persistence abstraction.</param>
    /// <param name="dicomQueryClient">The dicom client abstraction (used here only for C-ECHO connection-test).</param>
    /// <param name="logger">Optional logger; defaults to a no-op.</param>
    public PacsNodeService(IPacsNodeRepository repository, IDicomQueryClient dicomQueryClient, ILogger<PacsNodeService>? logger = null) {
        _repository = repository;
        _dicomQueryClient = dicomQueryClient;
        _logger = logger ?? NullLogger<PacsNodeService>.Instance;
    }

    /// <summary>
    /// Validates a pacs node (does another node already exist with the same host:port+CalledAET).
    /// </summary>
    /// <param name="node">The node to validate.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>A <see cref="ValidationResult" /> enumerating every problem found.</returns>
    public async Task<ValidationResult> ValidateAsync(PacsNode node, CancellationToken cancellationToken = default) {
        var errors = new List<string>();

        IReadOnlyList<PacsNode> existing = await _repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // The node's own Id is excluded so that re-saving an edited node does not flag it as a
        // duplicate of itself. Host and AE title compare case-insensitively and the port exactly,
        // so "PACS:104/AE" matches "pacs:104/ae".
        bool duplicate = existing.Any(other => other.Id != node.Id &&
                                               string.Equals(other.Host, node.Host, StringComparison.OrdinalIgnoreCase) &&
                                               other.Port == node.Port &&
                                               string.Equals(other.CalledAet, node.CalledAet, StringComparison.OrdinalIgnoreCase));
        if (duplicate) {
            errors.Add($"A PACS node with host '{node.Host}:{node.Port}' and called AE title '{node.CalledAet}' already exists.");
        }

        return errors.Count == 0 ? ValidationResult.Success : ValidationResult.Fail(errors.ToArray());
    }

    /// <summary>
    /// Validates a node and, if the node is valid, persists it.
    /// </summary>
    /// <param name="node">The node to save.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>A <see cref="ValidationResult" /> - <see cref="ValidationResult.Success" /> if saved, otherwise the reasons it was refused.</returns>
    public async Task<ValidationResult> SaveAsync(PacsNode node, CancellationToken cancellationToken = default) {
        // Validation and the save are separate calls, so two saves racing each other can both pass
        // the duplicate check.
        ValidationResult validation = await ValidateAsync(node, cancellationToken).ConfigureAwait(false);
        if (!validation.IsValid) {
            return validation;
        }

        await _repository.SaveAsync(node, cancellationToken).ConfigureAwait(false);
        return ValidationResult.Success;
    }

    /// <summary>
    /// Tests connectivity to a pacs node via C-ECHO, with a bounded timeout so a hung/down node can't stall the UI indefinitely.
    /// </summary>
    /// <param name="node">The node to test.</param>
    /// <param name="timeout">
    /// How long to wait for the echo's completion before giving up; <c>null</c> means <see cref="DefaultEchoTimeout" />.
    /// </param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The echo's <see cref="EchoResult" />.</returns>
    public async Task<EchoResult> TestConnectionAsync(PacsNode node, TimeSpan? timeout = null, CancellationToken cancellationToken = default) {
        // With no timeout given, five seconds is passed on. How the timeout is enforced is left to
        // the client.
        EchoResult result = await _dicomQueryClient.EchoAsync(node, timeout ?? DefaultEchoTimeout, cancellationToken).ConfigureAwait(false);

        if (result.Success) {
            _logger.LogInformation("C-ECHO to {Host}:{Port} ({CalledAet}) succeeded in {LatencyMs}ms.", node.Host, node.Port, node.CalledAet, result.Latency.TotalMilliseconds);
        } else {
            _logger.LogWarning("C-ECHO to {Host}:{Port} ({CalledAet}) failed: {Error}", node.Host, node.Port, node.CalledAet, result.ErrorMessage);
        }

        return result;
    }

    /// <summary>
    /// Gets every saved pacs node.
    /// </summary>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>All saved nodes.</returns>
    public Task<IReadOnlyList<PacsNode>> GetAllAsync(CancellationToken cancellationToken = default) {
        return _repository.GetAllAsync(cancellationToken);
    }

    /// <summary>
    /// Deletes a pacs node by id.
    /// </summary>
    /// <param name="id">The node id to delete.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>A task that completes when the delete finishes.</returns>
    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default) {
        return _repository.DeleteAsync(id, cancellationToken);
    }
}
