using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Infrastructure.Persistence;

/// <summary>
/// Keeps the whole settings object in one JSON file; before anything is saved, loading gives a new
/// AppSettings with its defaults.
/// </summary>
public sealed class JsonSettingsRepository : ISettingsRepository
{
    private readonly JsonFileStore<AppSettings> _store;

    public JsonSettingsRepository(string filePath)
    {
        _store = new JsonFileStore<AppSettings>(filePath, () => new AppSettings());
    }

    public Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default) => _store.ReadAsync(cancellationToken);

    public Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default) =>
        _store.UpdateAsync(_ => settings, cancellationToken);
}
