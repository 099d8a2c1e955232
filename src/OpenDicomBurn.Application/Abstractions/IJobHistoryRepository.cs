/*
 * Declares storage for job records: save one record, or read every stored record back.
 */
using OpenDicomBurn.Domain.Jobs;

namespace OpenDicomBurn.Application.Abstractions;

public interface IJobHistoryRepository
{
    Task SaveAsync(JobRecord record, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<JobRecord>> GetAllAsync(CancellationToken cancellationToken = default);
}
