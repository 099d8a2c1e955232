using Microsoft.Extensions.Logging;

namespace OpenDicomBurn.Wpf;

/// <summary>
/// The program's one logger factory (debug output); the services that take a logger get theirs
/// here.
/// </summary>
public static class AppLogging
{
    private static readonly ILoggerFactory Factory = LoggerFactory.Create(builder => builder.AddDebug());

    public static ILogger<T> CreateLogger<T>() => Factory.CreateLogger<T>();

    public static void Shutdown() => Factory.Dispose();
}
