using System.Net.Http.Json;
using System.Text.Json;
using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain.Updates;

namespace OpenDicomBurn.Infrastructure.Updates;

/// <summary>
/// Reads the update manifest as JSON from the configured URL. No URL, a server that answers with
/// an error such as 404, one that can't be reached, or a manifest that isn't valid JSON all give
/// null, which UpdateService reads as "up to date".
/// </summary>
public sealed class HttpUpdateManifestSource : IUpdateManifestSource
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly string? _manifestUrl;

    /// <param name="manifestUrl">AppSettings.UpdateManifestUrl; null when no update source is configured.</param>
    public HttpUpdateManifestSource(HttpClient httpClient, string? manifestUrl)
    {
        _httpClient = httpClient;
        _manifestUrl = manifestUrl;
    }

    public async Task<UpdateManifest> FetchAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_manifestUrl))
        {
            return null!;
        }

        try
        {
            using var response = await _httpClient.GetAsync(_manifestUrl, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null!;
            }

            return (await response.Content.ReadFromJsonAsync<UpdateManifest>(Options, cancellationToken).ConfigureAwait(false))!;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
            || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return null!;
        }
    }
}
