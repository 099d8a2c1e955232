using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain.Jobs;

namespace OpenDicomBurn.Infrastructure.Media;

/// <summary>
/// Burns a prepared source folder to an optical recorder using IMAPI2 COM
/// (IMAPI2 ships with Windows), driven via late binding so no COM interop
/// assembly is needed. The folder's contents are first built into a disc image,
/// which is then written to the disc. Afterwards the burned disc is verified by
/// re-reading it and comparing SHA-256 hashes against the source files.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ImapiBurner : IOpticalBurner
{
    private readonly ILogger<ImapiBurner> _logger;

    public ImapiBurner(ILogger<ImapiBurner>? logger = null)
    {
        _logger = logger ?? NullLogger<ImapiBurner>.Instance;
    }

    /// <inheritdoc/>
    public async Task<DiscBurnResult> BurnToDiscAsync(string sourceDirectory, string recorderUniqueId, CancellationToken cancellationToken, IProgress<string>? phaseProgress = null)
    {
        // The file list is taken before the image is built, and verification checks exactly this
        // snapshot; a file added to the folder later is never compared.
        var sourceFiles = Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories);
        // A fresh GUID name per call keeps concurrent burns from sharing a staging image.
        var tempIsoPath = Path.Combine(Path.GetTempPath(), "OpenDicomBurnDiscStaging", $"{Guid.NewGuid():N}.iso");

        try
        {
            phaseProgress?.Report("Building disc image...");

            // Build the disc image into a temp file first; only the media-touching
            // write is done below.
            var isoResult = await new IsoFileBurner().BurnAsync(sourceDirectory, tempIsoPath, cancellationToken).ConfigureAwait(false);
            if (!isoResult.Success)
            {
                return isoResult;
            }

            // Checked after the image build so a cancel there skips connecting to the recorder.
            cancellationToken.ThrowIfCancellationRequested();

            // IMAPI2/COM calls are blocking, so run the whole burn on a background
            // thread, off the caller's thread.
            return await Task.Run(() => WriteToRecorder(sourceDirectory, sourceFiles, tempIsoPath, recorderUniqueId, cancellationToken, phaseProgress), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the multi-gigabyte image never
            // outlives the call.
            if (File.Exists(tempIsoPath))
            {
                File.Delete(tempIsoPath);
            }
        }
    }

    private DiscBurnResult WriteToRecorder(
        string sourceDirectory,
        string[] sourceFiles,
        string tempIsoPath,
        string recorderUniqueId,
        CancellationToken cancellationToken,
        IProgress<string>? phaseProgress)
    {
        phaseProgress?.Report("Connecting to burner...");

        // --- Initialize the recorder and disc writer ----------------------------
        object recorder = ImapiCom.CreateInstance("IMAPI2.MsftDiscRecorder2");
        try
        {
            ImapiCom.InvokeMethod(recorder, "InitializeDiscRecorder", recorderUniqueId);
        }
        catch (Exception ex) when (ex is COMException or TargetInvocationException)
        {
            return DiscBurnResult.Failed($"Could not access the selected burner: {TranslateException(ex)}");
        }

        var writer = ImapiCom.CreateInstance("IMAPI2.MsftDiscFormat2Data");
        // Both checks must pass before the writer is bound to the recorder; a drive that can't
        // write or has no usable disc fails here with a plain message instead of inside Write.
        var isRecorderSupported = (bool)ImapiCom.InvokeMethod(writer, "IsRecorderSupported", recorder)!;
        var isCurrentMediaSupported = (bool)ImapiCom.InvokeMethod(writer, "IsCurrentMediaSupported", recorder)!;
        if (!isRecorderSupported || !isCurrentMediaSupported)
        {
            return DiscBurnResult.Failed("The selected burner doesn't support writing, or there's no writable disc loaded. Insert a blank/rewritable disc and try again.");
        }

        ImapiCom.SetProperty(writer, "Recorder", recorder);
        ImapiCom.SetProperty(writer, "ClientName", "Dicom Burner");

        // --- Stream the prepared ISO into the writer ----------------------------
        // The write itself is one opaque, minutes-long COM call with no progress
        // callback. Rather than invent a completion percentage, we report
        // wall-clock elapsed time on a heartbeat so the user can see that the app
        // isn't frozen, without implying anything about how much remains.
        using var heartbeatCts = new CancellationTokenSource();
        var heartbeat = ReportWriteHeartbeatAsync(phaseProgress, heartbeatCts.Token);
        try
        {
            using (var isoStream = File.OpenRead(tempIsoPath))
            {
                var comStream = new ComStreamWrapper(isoStream);
                phaseProgress?.Report("Writing to disc (this can take several minutes)...");
                // Blocks until the whole image is on the disc; the cancellation token is not
                // observed during this call, so a cancel only takes effect after it returns.
                ImapiCom.InvokeMethod(writer, "Write", comStream);
            }
        }
        catch (Exception ex) when (ex is COMException or TargetInvocationException)
        {
            _logger.LogWarning("IMAPI2 burn failed: {Error}", ex.Message);
            return DiscBurnResult.Failed($"Burn failed: {TranslateException(ex)}");
        }
        finally
        {
            // The heartbeat is stopped and awaited on every path, including failure, so no late
            // "elapsed" message can follow the failure or verification messages.
            heartbeatCts.Cancel();
            // Blocking is fine here because this runs on a pool thread via Task.Run, and the
            // heartbeat swallows its own cancellation, so this never throws.
            heartbeat.GetAwaiter().GetResult();
        }

        cancellationToken.ThrowIfCancellationRequested();

        // --- Verify the burned disc by re-reading it ---------------------------
        phaseProgress?.Report("Verifying disc...");
        return VerifyBurnedDisc(sourceDirectory, sourceFiles, recorder, cancellationToken, phaseProgress);
    }

    // The synchronous IMAPI2 Write() call emits no progress events, so instead of
    // manufacturing a percentage, tell the user how long it's been since the write
    // started.
    private static async Task ReportWriteHeartbeatAsync(IProgress<string>? phaseProgress, CancellationToken cancellationToken)
    {
        // Without a progress sink there is nothing to report, so no timer loop is started.
        if (phaseProgress is null)
        {
            return;
        }

        var stopwatch = Stopwatch.StartNew();

        try
        {
            while (true)
            {
                // The first message appears after 5 seconds; earlier the "Writing to disc" text
                // from the caller stands.
                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
                phaseProgress.Report($"Writing to disc... ({FormatElapsed(stopwatch.Elapsed)} elapsed)");
            }
        }
        catch (OperationCanceledException)
        {
            // Expected -- the write finished (or failed) and the caller cancelled us.
        }
    }

    private static string FormatElapsed(TimeSpan elapsed)
    {
        // Example: 125 seconds gives "2m 5s"; 45 seconds gives "45s". Hours fold into the minute
        // count, so 3725 seconds gives "62m 5s".
        return elapsed.TotalMinutes >= 1
            ? $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds}s"
            : $"{elapsed.Seconds}s";
    }

    /// <summary>
    /// Waits for the burned disc to mount, then re-reads every source file from the
    /// disc and SHA-256-compares it against the original. Returns a failed result
    /// naming the first mismatched file so the UI can show something actionable.
    /// </summary>
    private DiscBurnResult VerifyBurnedDisc(string sourceDirectory, string[] sourceFiles, object recorder, CancellationToken cancellationToken, IProgress<string>? phaseProgress)
    {
        var discRoot = WaitForDriveToBecomeReady(recorder, cancellationToken);
        if (discRoot is null)
        {
            return DiscBurnResult.Failed("Burn completed, but the disc didn't remount for verification in time. Check the drive manually before relying on this disc.");
        }

        var verifiedCount = 0;

        foreach (var sourcePath in sourceFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The count shown is files already verified, so it reads 0/N while the first file is
            // being checked.
            phaseProgress?.Report($"Verifying disc ({verifiedCount}/{sourceFiles.Length} {(sourceFiles.Length == 1 ? "file" : "files")})...");

            var relativePath = Path.GetRelativePath(sourceDirectory, sourcePath);
            var discPath = Path.Combine(discRoot, relativePath);
            if (!File.Exists(discPath))
            {
                // verifiedCount tells the caller how many files had already passed before this
                // one.
                return DiscBurnResult.Failed($"Verification failed: '{relativePath}' is missing from the burned disc.", verifiedCount);
            }

            // Both files are read whole into memory, so peak use is about twice the largest file.
            var sourceHash = SHA256.HashData(File.ReadAllBytes(sourcePath));
            var burnedHash = SHA256.HashData(File.ReadAllBytes(discPath));
            if (!sourceHash.AsSpan().SequenceEqual(burnedHash))
            {
                return DiscBurnResult.Failed($"Verification failed: hash mismatch for '{relativePath}' on the burned disc.", verifiedCount);
            }

            verifiedCount++;
        }

        return DiscBurnResult.Ok(verifiedCount);
    }

    /// <summary>
    /// After a Write() call, the recorder needs a moment before its new volume
    /// path is readable. Polls VolumePathNames briefly before giving up.
    /// </summary>
    private static string? WaitForDriveToBecomeReady(object recorder, CancellationToken cancellationToken)
    {
        // 20 attempts with a 500 ms pause gives up after roughly 10 seconds plus the time spent
        // querying.
        const int attempts = 20;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var volumePath = ImapiCom.GetStringArrayProperty(recorder, "VolumePathNames")
                    .FirstOrDefault(Directory.Exists);
                if (volumePath is not null)
                {
                    return volumePath;
                }
            }
            catch (Exception ex) when (ex is COMException or TargetInvocationException)
            {
            }

            Thread.Sleep(500);
        }

        return null;
    }

    private static string TranslateException(Exception ex)
    {
        // Late-bound calls wrap COM failures in TargetInvocationException, so the inner exception
        // is checked too.
        var comException = ex as COMException ?? ex.InnerException as COMException;
        if (comException is null)
        {
            return ex.Message;
        }

        // The cast to uint lets the hex HRESULT literals, whose top bit is set, match the signed
        // HResult value.
        return (uint)comException.HResult switch
        {
            0x80070015 => "The device is not ready. Make sure a disc is inserted.",
            0xC0AA0202 => "Invalid media type -- insert a blank or rewritable disc.",
            0xC0AA0207 => "The disc already has data on it that would be overwritten. Erase it first (RW media) or insert a blank disc.",
            0xC0AA0212 => "The disc must be erased before it can be reused.",
            0xC0AA0402 => "No recorder found -- the burner may have been unplugged.",
            _ => $"{comException.Message} (HRESULT 0x{(uint)comException.HResult:X8})",
        };
    }
}
