using System.Diagnostics;
using OpenDicomBurn.Application.Abstractions;

namespace OpenDicomBurn.Wpf;

/// <summary>Starts the verified installer through the shell and closes the program so it can replace it.</summary>
public sealed class InstallerLauncher : IInstallerLauncher
{
    public void LaunchAndShutdown(string installerPath)
    {
        Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
        var application = System.Windows.Application.Current;
        application.Dispatcher.Invoke(application.Shutdown);
    }
}
