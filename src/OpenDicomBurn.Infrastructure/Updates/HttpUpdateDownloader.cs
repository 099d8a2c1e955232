/*
 * Downloads an update file over HTTP into a new folder of its own under the temp path and returns
 * the path of the saved file.
 */
using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain.Storage;

namespace OpenDicomBurn.Infrastructure.Updates;

/// <summary>
/// Downloads the installer into a fresh folder under the temp path, keeping the file name the URL
/// gives it.
/// </summary>
public sealed class HttpUpdateDownloader : IUpdateDownloader
{
    private readonly HttpClient _httpClient;

    public HttpUpdateDownloader(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<string> DownloadToTempAsync(Uri downloadUrl, CancellationToken cancellationToken = default)
    {
        // A new GUID folder for each call keeps two downloads with the same file name from
        // overwriting each other.
        string folder = Path.Combine(Path.GetTempPath(), "OpenDicomBurnUpdate", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // LocalPath is unescaped before sanitizing; a URL ending in "/setup%20v2.exe" gives "setup
        // v2.exe", saved as "setup_v2.exe".
        string path = Path.Combine(folder, PathSanitizer.SanitizeSegment(Path.GetFileName(downloadUrl.LocalPath), 100));

        // The body streams to disk instead of being buffered. A non-success status throws before
        // the file is created.
        using var response = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var file = File.Create(path);
        await response.Content.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
        return path;
    }
}
