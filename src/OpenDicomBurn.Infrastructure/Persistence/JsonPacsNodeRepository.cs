/*
 * Stores the PACS node list through JsonFileStore, which runs each change under one gate. Saves
 * and deletes are read-modify-write callbacks on the loaded list, and every read loads the whole
 * file.
 */
using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Infrastructure.Persistence;

/// <summary>
/// Keeps the configured nodes, TLS settings and client certificate password included, in one JSON
/// file.
/// </summary>
public sealed class JsonPacsNodeRepository : IPacsNodeRepository
{
    private readonly JsonFileStore<List<PacsNode>> _store;

    public JsonPacsNodeRepository(string filePath)
    {
        _store = new JsonFileStore<List<PacsNode>>(filePath, () => new List<PacsNode>());
    }

    public async Task<IReadOnlyList<PacsNode>> GetAllAsync(CancellationToken cancellationToken = default) =>
        await _store.ReadAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Loads the whole list for one lookup; the result is null when no node has the Id.
    /// </summary>
    public async Task<PacsNode?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) =>
        (await _store.ReadAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(node => node.Id == id);

    /// <summary>Replaces the node with the same Id in place, or appends a new one.</summary>
    public Task SaveAsync(PacsNode node, CancellationToken cancellationToken = default) =>
        _store.UpdateAsync(nodes =>
        {
            // Matching by Id turns a save with an existing Id into an edit that keeps the node's
            // place in the list; a new Id is appended at the end.
            int index = nodes.FindIndex(existing => existing.Id == node.Id);
            if (index >= 0)
            {
                nodes[index] = node;
            }
            else
            {
                nodes.Add(node);
            }

            return nodes;
        }, cancellationToken);

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default) =>
        _store.UpdateAsync(nodes =>
        {
            // Removes every node with the Id. An unknown Id leaves the list unchanged, but the
            // file is still rewritten.
            nodes.RemoveAll(node => node.Id == id);
            return nodes;
        }, cancellationToken);
}
