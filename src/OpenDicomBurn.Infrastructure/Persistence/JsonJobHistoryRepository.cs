using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain.Jobs;

namespace OpenDicomBurn.Infrastructure.Persistence;

/// <summary>
/// Appends finished jobs to one JSON file and reads them back newest first, by completion time
/// (start time for a record without one).
/// </summary>
public sealed class JsonJobHistoryRepository : IJobHistoryRepository
{
    private readonly JsonFileStore<List<JobRecord>> _store;

    public JsonJobHistoryRepository(string filePath)
    {
        _store = new JsonFileStore<List<JobRecord>>(filePath, () => new List<JobRecord>());
    }

    public Task SaveAsync(JobRecord record, CancellationToken cancellationToken = default) =>
        _store.UpdateAsync(records =>
        {
            records.Add(record);
            return records;
        }, cancellationToken);

    public async Task<IReadOnlyList<JobRecord>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var records = await _store.ReadAsync(cancellationToken).ConfigureAwait(false);
        // Records with the same time keep the later save first.
        return Enumerable.Reverse(records).OrderByDescending(record => record.CompletedAt ?? record.StartedAt).ToList();
    }
}
