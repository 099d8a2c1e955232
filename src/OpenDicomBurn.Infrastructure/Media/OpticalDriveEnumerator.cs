/*
 * Lists the optical disc recorders Windows knows of through late-bound IMAPI2 COM calls and
 * returns one OpticalDriveInfo per recorder that can be initialized. GetOpticalDrives creates the
 * disc master, reads its Count, and passes the unique id at each index to TryDescribeRecorder.
 * TryDescribeRecorder creates and initializes a recorder object, then reads the drive letter,
 * vendor and product, and media state through three helpers. Each helper catches its own COM
 * failures, logs them, and returns a fallback value. If the disc master itself cannot be created,
 * the result is an empty list rather than an exception.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain.Storage;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace OpenDicomBurn.Infrastructure.Media;

/// <summary>
/// Discovers optical disc recorders through IMAPI2 COM (<c>MsftDiscMaster2</c> /
/// <c>MsftDiscRecorder2</c>) -- the same API Windows' own burning stack uses.
/// </summary>
/// <remarks>
/// IMAPI2 ships with Windows, so there is nothing extra for the operator to
/// install. COM is reached through late binding rather than referencing the
/// IMAPI2 COM libraries directly.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class OpticalDriveEnumerator : IOpticalDriveEnumerator
{
    private readonly ILogger<OpticalDriveEnumerator> _logger;

    public OpticalDriveEnumerator(ILogger<OpticalDriveEnumerator>? logger = null)
    {
        // With no logger supplied, the null logger stands in, so the logging calls below never
        // need null checks.
        _logger = logger ?? NullLogger<OpticalDriveEnumerator>.Instance;
    }

    public IReadOnlyList<OpticalDriveInfo> GetOpticalDrives()
    {
        var drives = new List<OpticalDriveInfo>();

        object master;
        int count;
        try
        {
            master = ImapiCom.CreateInstance("IMAPI2.MsftDiscMaster2");
            count = (int)ImapiCom.GetProperty(master, "Count");
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or NotSupportedException or TargetInvocationException)
        {
            _logger.LogWarning(
                "IMAPI2 disc master unavailable; reporting no optical drives. {Error}",
                DescribeException(ex));
            // Callers cannot tell "IMAPI2 unavailable" from "no drives attached"; both give an
            // empty list, and only the log shows the difference.
            return drives;
        }

        _logger.LogInformation("IMAPI2 reports {Count} disc recorder(s) attached.", count);

        for (var i = 0; i < count; i++)
        {
            try
            {
                // The value at index i is read as the recorder's unique id, which
                // TryDescribeRecorder uses to initialize its recorder object.
                var drive = TryDescribeRecorder((string)ImapiCom.GetProperty(master, "Item", i));
                if (drive is not null)
                {
                    drives.Add(drive);
                }
            }
            catch (Exception ex) when (ex is COMException or TargetInvocationException)
            {
                _logger.LogWarning(
                    "Skipping optical recorder at index {Index}: {Error}",
                    i,
                    DescribeException(ex));
            }
        }

        return drives;
    }

    private OpticalDriveInfo? TryDescribeRecorder(string uniqueId)
    {
        object recorder;
        try
        {
            recorder = ImapiCom.CreateInstance("IMAPI2.MsftDiscRecorder2");
            // Properties are read only after initialization succeeds; if it fails, the drive is
            // left out of the list entirely.
            ImapiCom.InvokeMethod(recorder, "InitializeDiscRecorder", uniqueId);
        }
        catch (Exception ex) when (ex is COMException or TargetInvocationException)
        {
            _logger.LogWarning(
                "Skipping optical recorder {UniqueId}: could not initialize -- {Error}",
                uniqueId,
                DescribeException(ex));
            return null;
        }

        // Once initialized, the drive is always reported, because each helper swallows its own
        // failures and falls back to an empty drive letter, a null vendor or false.
        var driveLetter = TryGetDriveLetter(uniqueId, recorder);
        var vendorAndProduct = TryGetVendorAndProduct(uniqueId, recorder);
        var hasWritableMedia = TryHasWritableMediaLoaded(uniqueId, recorder);

        _logger.LogInformation(
            "Optical recorder detected: {UniqueId}, drive {DriveLetter}, {VendorAndProduct}, writable media loaded: {HasWritableMedia}.",
            uniqueId,
            string.IsNullOrEmpty(driveLetter) ? "(unknown)" : driveLetter,
            vendorAndProduct ?? "(unknown vendor)",
            hasWritableMedia);

        return new OpticalDriveInfo(uniqueId, driveLetter, vendorAndProduct, hasWritableMedia);
    }

    private string TryGetDriveLetter(string uniqueId, object recorder)
    {
        try
        {
            var pathNames = ImapiCom.GetStringArrayProperty(recorder, "VolumePathNames");
            // Only the first volume path is kept; a recorder with no mounted volume gives an empty
            // string.
            return pathNames.FirstOrDefault() ?? string.Empty;
        }
        catch (Exception ex) when (ex is COMException or TargetInvocationException)
        {
            _logger.LogWarning(
                "Optical recorder {UniqueId}: could not read VolumePathNames -- {Error}",
                uniqueId,
                DescribeException(ex));
            return string.Empty;
        }
    }

    private string? TryGetVendorAndProduct(string uniqueId, object recorder)
    {
        try
        {
            // Casting a null COM result to string gives null, which the coalesce turns into an
            // empty string before the two parts are joined.
            var vendor = (string)ImapiCom.GetProperty(recorder, "VendorId") ?? string.Empty;
            var product = (string)ImapiCom.GetProperty(recorder, "ProductId") ?? string.Empty;
            // For example, vendor "ACME" and product "" join to "ACME " and trim to "ACME"; if
            // both parts are empty, the result is null.
            var combined = $"{vendor} {product}".Trim();
            return string.IsNullOrEmpty(combined) ? null : combined;
        }
        catch (Exception ex) when (ex is COMException or TargetInvocationException)
        {
            _logger.LogWarning(
                "Optical recorder {UniqueId}: could not read VendorId/ProductId -- {Error}",
                uniqueId,
                DescribeException(ex));
            return null;
        }
    }

    private bool TryHasWritableMediaLoaded(string uniqueId, object recorder)
    {
        try
        {
            var dataWriter = ImapiCom.CreateInstance("IMAPI2.MsftDiscFormat2Data");
            var recorderSupported = (bool)ImapiCom.InvokeMethod(dataWriter, "IsRecorderSupported", recorder);
            var mediaSupported = (bool)ImapiCom.InvokeMethod(dataWriter, "IsCurrentMediaSupported", recorder);
            // Both checks must pass: a supported recorder holding unsupported or no media reports
            // false.
            return recorderSupported && mediaSupported;
        }
        catch (Exception ex) when (ex is COMException or TargetInvocationException)
        {
            // Unlike the other helpers, this failure is logged at information level, and the media
            // is reported as not writable.
            _logger.LogInformation(
                "Optical recorder {UniqueId}: media-loaded check inconclusive -- {Error}",
                uniqueId,
                DescribeException(ex));
            return false;
        }
    }

    private static string DescribeException(Exception ex)
    {
        // Late-bound calls can wrap a COM error in another exception, so the inner exception is
        // checked as well.
        var comException = ex as COMException ?? ex.InnerException as COMException;
        if (comException is not null)
        {
            // The uint cast shows a negative HResult as its raw bits; for example, -2147467259
            // prints as 0x80004005.
            return $"{comException.Message} (HRESULT 0x{(uint)comException.HResult:X8})";
        }

        return ex.Message;
    }
}
