/*
 * Runs the fo-dicom setup builder with its services registered, once per flag set: the check
 * outside the lock skips locking after setup, and the second check inside stops a waiting caller
 * from building again.
 */
using System.Threading;
using FellowOakDicom;

namespace OpenDicomBurn.Infrastructure.Dicom;

public static class DicomEnvironment
{
    private static readonly object Lock = new();
    private static bool _initialized;

    public static void EnsureInitialized()
    {
        if (_initialized)
        {
            return;
        }

        lock (Lock)
        {
            if (_initialized)
            {
                return;
            }

            new DicomSetupBuilder()
                .RegisterServices(services => services.AddFellowOakDicom())
                .Build();

            _initialized = true;
        }
    }
}
