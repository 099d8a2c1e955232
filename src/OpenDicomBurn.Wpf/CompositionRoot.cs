/*
 * Builds the services the window uses around one set of shared static state: three JSON
 * repositories in the per-user data folder, a settings snapshot, one HttpClient, one job queue and
 * a Store SCP host that is created lazily. Each Create method returns a new service, but all of
 * them share those repositories, that snapshot and the same SCP. C# runs static initializers in
 * textual order, so the repositories must come before Settings, and Settings must come before the
 * members that read it. ShutdownAsync disposes the queue before it disposes the SCP.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using OpenDicomBurn.Application;
using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain;
using OpenDicomBurn.Infrastructure;
using OpenDicomBurn.Infrastructure.Dicom;
using OpenDicomBurn.Infrastructure.Media;
using OpenDicomBurn.Infrastructure.Persistence;
using OpenDicomBurn.Infrastructure.Updates;

namespace OpenDicomBurn.Wpf;

/// <summary>
/// Builds the program's services. Everything lives in the data folder
/// &lt;LocalApplicationData&gt;/OpenDicomBurn; the settings are read once, at first use, so changed
/// settings apply on the next start.
/// </summary>
public static class CompositionRoot
{
    private static readonly string DataFolder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenDicomBurn");

    /// <summary>
    /// Each repository is bound to a fixed file name. The same instance is handed to every service
    /// built here, so all of them read and write one file.
    /// </summary>
    private static readonly JsonSettingsRepository SettingsRepository = new(Path.Combine(DataFolder, "settings.json"));
    private static readonly JsonPacsNodeRepository NodeRepository = new(Path.Combine(DataFolder, "nodes.json"));
    private static readonly JsonJobHistoryRepository HistoryRepository = new(Path.Combine(DataFolder, "history.json"));
    /// <summary>
    /// Blocks on the async load during type initialization. If the load throws, the first use of
    /// any CompositionRoot member raises a TypeInitializationException, and every later use raises
    /// it again.
    /// </summary>
    private static readonly AppSettings Settings = SettingsRepository.LoadAsync().GetAwaiter().GetResult();
    /// <summary>
    /// A single HttpClient is shared by the manifest source and the downloader.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>The program's own Store SCP, where C-MOVE results arrive; started with the first retrieve service.</summary>
    private static readonly Lazy<StoreScpHost> StoreScp = new(() => new StoreScpHost(Settings.LocalStoragePort));

    /// <summary>Runs two retrieves at a time.</summary>
    public static JobQueue JobQueue { get; } = new(2);

    /// <summary>The configured library root, or Library/ in the data folder while none is configured.</summary>
    public static string LibraryStorageRoot { get; } =
        string.IsNullOrWhiteSpace(Settings.LibraryStorageRoot) ? Path.Combine(DataFolder, "Library") : Settings.LibraryStorageRoot;

    /// <summary>
    /// Reads the startup snapshot, so a date format saved later only shows after a restart.
    /// </summary>
    public static string DateFormat => Settings.DateFormat;

    /// <summary>
    /// A setting with no player name comes back as an empty string, not null.
    /// </summary>
    public static string DefaultDicomPlayerName => Settings.DefaultDicomPlayerName ?? string.Empty;

    /// <summary>
    /// An assembly with no version number falls back to 1.0.0.
    /// </summary>
    public static Version AppVersion { get; } = typeof(CompositionRoot).Assembly.GetName().Version ?? new Version(1, 0, 0);

    public static PacsNodeService CreatePacsNodeService() =>
        new(NodeRepository, new DicomClientAdapter(), AppLogging.CreateLogger<PacsNodeService>());

    public static QueryService CreateQueryService() =>
        new(new DicomClientAdapter(), AppLogging.CreateLogger<QueryService>());

    /// <summary>
    /// The first call reads StoreScp.Value, which starts the host on the configured
    /// LocalStoragePort. Every later retrieve service shares that host.
    /// </summary>
    public static RetrieveService CreateRetrieveService() =>
        new(new RetrieveClientAdapter(Settings.LocalAeTitle, StoreScp.Value), new LibraryFinalizer(), new SystemClock(), LibraryStorageRoot,
            logger: AppLogging.CreateLogger<RetrieveService>());

    public static MediaExportService CreateMediaExportService() =>
        new(new LibraryStudyLocator(), new MediaSetBuilder(), new IsoFileBurner(), new FolderCopier(), LibraryStorageRoot,
            AppLogging.CreateLogger<MediaExportService>(), new ImapiBurner(AppLogging.CreateLogger<ImapiBurner>()));

    public static ILibraryTreeScanner CreateLibraryTreeScanner() => new LibraryTreeScanner();

    /// <summary>The bind probe starts and stops a listener on the port.</summary>
    public static SettingsService CreateSettingsService() => new(SettingsRepository, port =>
    {
        try
        {
            // Binding on all addresses succeeds only if nothing else holds the port. Stopping the
            // listener at once frees the port again.
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException)
        {
            // A SocketException, for example when the port is already taken, counts as not
            // bindable. A port outside 0 to 65535 throws ArgumentOutOfRangeException from the
            // constructor, and this catch does not handle it.
            return false;
        }
    });

    public static JobHistoryService CreateJobHistoryService() => new(HistoryRepository);

    public static IRemovableDriveEnumerator CreateRemovableDriveEnumerator() => new RemovableDriveEnumerator();

    public static IOpticalDriveEnumerator CreateOpticalDriveEnumerator() =>
        new OpticalDriveEnumerator(AppLogging.CreateLogger<OpticalDriveEnumerator>());

    public static DicomPlayerService CreateDicomPlayerService() => new(Path.Combine(DataFolder, "Players"));

    public static UpdateService CreateUpdateService() =>
        new(new HttpUpdateManifestSource(Http, Settings.UpdateManifestUrl), new HttpUpdateDownloader(Http), new InstallerLauncher(),
            AppLogging.CreateLogger<UpdateService>());

    /// <summary>Lets queued jobs finish, then stops the Store SCP.</summary>
    public static async Task ShutdownAsync()
    {
        await JobQueue.DisposeAsync().ConfigureAwait(false);
        // Checking IsValueCreated means a session that never retrieved anything does not start the
        // SCP just to stop it.
        if (StoreScp.IsValueCreated)
        {
            StoreScp.Value.Dispose();
        }
    }
}
