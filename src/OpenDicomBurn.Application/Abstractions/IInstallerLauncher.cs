/*
 * Declares starting an installer at a path and then shutting down.
 */
namespace OpenDicomBurn.Application.Abstractions;

public interface IInstallerLauncher
{
    void LaunchAndShutdown(string installerPath);
}
