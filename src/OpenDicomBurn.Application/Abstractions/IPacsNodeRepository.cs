/*
 * Declares storage for PACS nodes keyed by Guid: list all, fetch one by id (nullable when absent),
 * save a node, and delete by id.
 */
using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Application.Abstractions;

public interface IPacsNodeRepository
{
    Task<IReadOnlyList<PacsNode>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<PacsNode?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task SaveAsync(PacsNode node, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
