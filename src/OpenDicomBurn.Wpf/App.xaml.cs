using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using OpenDicomBurn.Wpf.ViewModels;

namespace OpenDicomBurn.Wpf;

/// <summary>
/// Application entry point. Wires dependencies from <see cref="CompositionRoot"/> into the
/// <see cref="MainViewModel"/> and shows the main window.
/// Supports a headless self-test mode (<c>--selftest</c>) for packaging smoke checks.
/// </summary>
public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        if (e.Args.Contains("--selftest"))
        {
            // Exits before base.OnStartup, so self-test mode never builds the view model or shows
            // a window. The task's result becomes the process exit code. It runs on the thread
            // pool: blocking the UI thread on awaits that resume on it would never finish.
            Environment.Exit(Task.Run(RunSelfTestAsync).GetAwaiter().GetResult());
            return;
        }

        base.OnStartup(e);

        var mainViewModel = new MainViewModel(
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

        var window = new MainWindow { DataContext = mainViewModel };
        // Not awaited, so the window shows while initialization is still running.
        _ = mainViewModel.InitializeAsync();
        window.Show();
        mainViewModel.Update.CheckAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Services shut down before logging does, so logging is still up while they stop.
        CompositionRoot.ShutdownAsync().GetAwaiter().GetResult();
        AppLogging.Shutdown();
        base.OnExit(e);
    }

    /// <summary>
    /// Runs a headless self-test: constructs the composition-root services, and — when at least one PACS
    /// node is configured — issues a C-ECHO against the first one.
    /// </summary>
    /// <returns>0 for success or no configured node; 1 for configured-node failure or an error.</returns>
    private static async Task<int> RunSelfTestAsync()
    {
        try
        {
            var pacsNodeService = CompositionRoot.CreatePacsNodeService();
            var nodes = await pacsNodeService.GetAllAsync();

            // An empty node list counts as a pass (exit code 0), so only wiring and storage are
            // exercised.
            if (nodes.Count == 0)
            {
                Console.WriteLine(
                    "Self-test: no PACS nodes configured; verified service wiring and local storage only.");
                return 0;
            }

            // Only the first configured node is echoed; any others are not checked.
            var node = nodes[0];
            var echo = await pacsNodeService.TestConnectionAsync(node);
            // Latency is rounded to whole milliseconds, e.g. 12.6 ms prints as "13ms".
            var report = echo.Success
                ? $"Self-test: C-ECHO to '{node.DisplayName}' succeeded ({echo.Latency.TotalMilliseconds:0}ms)."
                : $"Self-test: C-ECHO to '{node.DisplayName}' failed: {echo.ErrorMessage}";

            Console.WriteLine(report);
            return echo.Success ? 0 : 1;
        }
        catch (Exception ex)
        {
            // Any exception, including one from loading nodes, maps to exit code 1.
            Console.WriteLine($"Self-test: unhandled error - {ex}");
            return 1;
        }
    }
}
