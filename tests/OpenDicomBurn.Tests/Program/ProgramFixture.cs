/*
 * Joins a PacsFixture with a small HTTP server for the "program" collection. The constructor
 * prepares the data folder and its settings.json, points XDG_DATA_HOME at it and starts the
 * request loop in the background. Tests put response bodies into HttpFiles. BuildMainViewModel
 * wires a MainViewModel from CompositionRoot. Dispose shuts CompositionRoot down before stopping
 * the HTTP server and the PACS.
 */
using System.Net;
using System.Text.Json;
using OpenDicomBurn.Tests.Infrastructure;
using OpenDicomBurn.Wpf;
using OpenDicomBurn.Wpf.ViewModels;
using Xunit;

namespace OpenDicomBurn.Tests.Program;

/// <summary>
/// The program as App.OnStartup builds it, over a data folder of its own (XDG_DATA_HOME, set before
/// CompositionRoot is first touched) whose settings.json points the Store SCP at the port the PACS
/// sends C-MOVE results to, and the update manifest at an HTTP server on 127.0.0.1.
/// </summary>
public sealed class ProgramFixture : IDisposable
{
    private readonly HttpListener _http = new();

    public ProgramFixture()
    {
        Pacs = new PacsFixture();
        int httpPort = PacsFixture.FreePort();
        HttpBase = $"http://127.0.0.1:{httpPort}";
        // settings.json must sit in the "OpenDicomBurn" folder under the XDG_DATA_HOME path set
        // below.
        DataFolder = Path.Combine(Pacs.Root, "data-home", "OpenDicomBurn");
        Directory.CreateDirectory(DataFolder);
        // The variable is process-wide, so every test in the collection reads and writes this one
        // data folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Pacs.Root, "data-home"));
        // Only these two settings are written; the others are left out of the file.
        File.WriteAllText(Path.Combine(DataFolder, "settings.json"), JsonSerializer.Serialize(new
        {
            LocalStoragePort = Pacs.StoreScpPort,
            UpdateManifestUrl = HttpBase + "/manifest.json",
        }));
        _http.Prefixes.Add(HttpBase + "/");
        _http.Start();
        // The loop runs in the background until the listener stops; its task is deliberately not
        // awaited.
        _ = ServeAsync();
    }

    public PacsFixture Pacs { get; }

    public string DataFolder { get; }

    public string HttpBase { get; }

    /// <summary>What the HTTP server answers, by path; any other path gets 404.</summary>
    public Dictionary<string, byte[]> HttpFiles { get; } = new();

    public static MainViewModel BuildMainViewModel() => new(
        CompositionRoot.CreatePacsNodeService(),
        CompositionRoot.CreateQueryService(),
        CompositionRoot.CreateRetrieveService(),
        CompositionRoot.JobQueue,
        CompositionRoot.CreateMediaExportService(),
        CompositionRoot.CreateLibraryTreeScanner(),
        CompositionRoot.LibraryStorageRoot,
        CompositionRoot.CreateSettingsService(),
        CompositionRoot.CreateJobHistoryService(),
        CompositionRoot.CreateRemovableDriveEnumerator(),
        CompositionRoot.CreateOpticalDriveEnumerator(),
        CompositionRoot.CreateDicomPlayerService(),
        CompositionRoot.CreateUpdateService(),
        CompositionRoot.AppVersion,
        CompositionRoot.DefaultDicomPlayerName,
        CompositionRoot.DateFormat);

    private async Task ServeAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _http.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            // Only the path is matched, so a query string makes no difference; a found body goes
            // out with the default status.
            if (HttpFiles.TryGetValue(context.Request.Url!.AbsolutePath, out byte[]? body))
            {
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                context.Response.StatusCode = 404;
            }

            // Closing sends the response whether it carried a body or a 404.
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        // CompositionRoot is shut down first, while the HTTP server and the PACS it may still talk
        // to are running.
        CompositionRoot.ShutdownAsync().GetAwaiter().GetResult();
        _http.Stop();
        Pacs.Dispose();
    }
}

[CollectionDefinition("program")]
public sealed class ProgramCollection : ICollectionFixture<ProgramFixture>
{
}
