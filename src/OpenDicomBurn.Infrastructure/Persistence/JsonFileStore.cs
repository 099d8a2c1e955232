using System.Text.Json;

namespace OpenDicomBurn.Infrastructure.Persistence;

/// <summary>
/// One JSON file holding one value. Reads and read-modify-writes go through a single gate, so
/// concurrent saves from different tasks never lose each other's update.
/// </summary>
public sealed class JsonFileStore<T>
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _path;
    private readonly Func<T> _createEmpty;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <param name="path">The JSON file; its folder is created on the first write.</param>
    /// <param name="createEmpty">The value read while the file does not exist yet.</param>
    public JsonFileStore(string path, Func<T> createEmpty)
    {
        _path = path;
        _createEmpty = createEmpty;
    }

    public async Task<T> ReadAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await LoadAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Loads the current value, lets change produce the new one, and writes it.</summary>
    public async Task UpdateAsync(Func<T, T> change, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            T value = change(await LoadAsync(cancellationToken).ConfigureAwait(false));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            // Written beside the file and moved over it, so a crash mid-write leaves the old file.
            string temporary = _path + ".tmp";
            await using (var stream = File.Create(temporary))
            {
                await JsonSerializer.SerializeAsync(stream, value, Options, cancellationToken).ConfigureAwait(false);
            }

            File.Move(temporary, _path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<T> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
        {
            return _createEmpty();
        }

        await using var stream = File.OpenRead(_path);
        return await JsonSerializer.DeserializeAsync<T>(stream, Options, cancellationToken).ConfigureAwait(false) ?? _createEmpty();
    }
}
