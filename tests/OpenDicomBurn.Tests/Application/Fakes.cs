/*
 * Test doubles for the application ports: each one records how it was called or returns scripted
 * results, so tests can assert on call counts and saved values without a network, real clock,
 * installer or disc. The query double picks its answer by node host, and its static iterators give
 * study streams that finish, hang until cancelled, or fail after one await. TempFolder gives a
 * test its own directory and removes it on dispose.
 */
using System.Runtime.CompilerServices;
using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain;
using OpenDicomBurn.Domain.Jobs;
using OpenDicomBurn.Domain.Updates;

namespace OpenDicomBurn.Tests.Application;

internal sealed class FixedClock : IClock
{
    /// <summary>
    /// One fixed instant, so job timestamps in assertions are predictable.
    /// </summary>
    public DateTimeOffset UtcNow { get; } = new(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
}

internal sealed class FakeRetrieveClient : IRetrieveClient
{
    /// <summary>
    /// Both operations succeed with one sub-operation unless a test swaps the delegate. The node,
    /// UID, staging folder and progress arguments are ignored; only the token is passed on.
    /// </summary>
    public Func<CancellationToken, Task<RetrieveOutcome>> Move { get; set; } = _ => Task.FromResult(RetrieveOutcome.Ok(1));
    public Func<CancellationToken, Task<RetrieveOutcome>> Get { get; set; } = _ => Task.FromResult(RetrieveOutcome.Ok(1));
    /// <summary>
    /// Counts GetAsync calls only, which lets a test tell whether a C-GET ran.
    /// </summary>
    public int GetCalls { get; private set; }

    public Task<RetrieveOutcome> MoveAsync(PacsNode node, string studyInstanceUid, string stagingDirectory, IProgress<RetrieveProgress>? progress, CancellationToken cancellationToken)
        => Move(cancellationToken);

    public Task<RetrieveOutcome> GetAsync(PacsNode node, string studyInstanceUid, string stagingDirectory, IProgress<RetrieveProgress>? progress, CancellationToken cancellationToken)
    {
        GetCalls++;
        return Get(cancellationToken);
    }
}

/// <summary>
/// Counts finalize calls and reports zero files, so a test can check whether finalizing ran after a
/// retrieve.
/// </summary>
internal sealed class CountingFinalizer : ILibraryFinalizer
{
    public int Calls { get; private set; }

    public Task<int> FinalizeAsync(string stagingDirectory, string libraryStorageRoot, CancellationToken cancellationToken)
    {
        Calls++;
        return Task.FromResult(0);
    }
}

/// <summary>Answers each node's C-FIND from a per-host script.</summary>
internal sealed class ScriptedQueryClient : IDicomQueryClient
{
    /// <summary>
    /// Keyed by node host. A host with no script throws KeyNotFoundException from the indexer,
    /// after FindCalls has already been counted.
    /// </summary>
    public Dictionary<string, Func<CancellationToken, IAsyncEnumerable<StudyRecord>>> ByHost { get; } = new();
    public int FindCalls { get; private set; }

    public IAsyncEnumerable<StudyRecord> FindStudiesAsync(PacsNode node, QueryCriteria criteria, CancellationToken cancellationToken)
    {
        FindCalls++;
        return ByHost[node.Host](cancellationToken);
    }

    public IAsyncEnumerable<SeriesRecord> FindSeriesAsync(PacsNode node, string studyInstanceUid, CancellationToken cancellationToken)
        => throw new NotSupportedException();

    public Task<EchoResult> EchoAsync(PacsNode node, TimeSpan timeout, CancellationToken cancellationToken)
        => throw new NotSupportedException();

    /// <summary>
    /// Yields count studies with UIDs 1.2.0, 1.2.1 and so on, awaiting Task.Yield before each one
    /// so every item arrives asynchronously. The attribute links this token to the one passed to
    /// GetAsyncEnumerator.
    /// </summary>
    public static async IAsyncEnumerable<StudyRecord> Studies(int count, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        for (int i = 0; i < count; i++)
        {
            await Task.Yield();
            yield return new StudyRecord { StudyInstanceUid = "1.2." + i };
        }
    }

    public static async IAsyncEnumerable<StudyRecord> StudiesThenHang(int count, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var study in Studies(count, cancellationToken))
        {
            yield return study;
        }

        // After the given studies it waits until the token is cancelled. Under a per-call timeout
        // the enumeration therefore ends in OperationCanceledException after count items.
        await Task.Delay(Timeout.Infinite, cancellationToken);
    }

    public static async IAsyncEnumerable<StudyRecord> Throwing(string message, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await Task.Yield();
        // Thrown on the first MoveNextAsync, after one asynchronous hop. The yield break below
        // never runs, but it makes the method an async iterator, so calling the method itself does
        // not throw.
        throw new IOException(message);
#pragma warning disable CS0162
        yield break;
#pragma warning restore CS0162
    }
}

internal sealed class MemorySettingsRepository : ISettingsRepository
{
    public AppSettings? Saved { get; set; }

    /// <summary>
    /// Returns the last saved settings or, while Saved is null, a fresh default instance, so a null
    /// Saved shows that nothing was saved.
    /// </summary>
    public Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Saved ?? new AppSettings());

    public Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        Saved = settings;
        return Task.CompletedTask;
    }
}

internal sealed class FakeUpdateSource(UpdateManifest? manifest) : IUpdateManifestSource
{
    /// <summary>
    /// The null-forgiving operator lets a test pass null; a fetch then yields null.
    /// </summary>
    public Task<UpdateManifest> FetchAsync(CancellationToken cancellationToken = default) => Task.FromResult(manifest!);
}

/// <summary>Writes the given bytes to a temp file as the "downloaded" installer.</summary>
internal sealed class BytesDownloader(byte[] bytes) : IUpdateDownloader
{
    public async Task<string> DownloadToTempAsync(Uri downloadUrl, CancellationToken cancellationToken = default)
    {
        // Each call gets a unique name under temp, and the file is left in place afterwards.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
        await File.WriteAllBytesAsync(path, bytes, cancellationToken);
        return path;
    }
}

internal sealed class RecordingLauncher : IInstallerLauncher
{
    public string? Launched { get; private set; }

    /// <summary>
    /// Only records the path: nothing is started and the process keeps running.
    /// </summary>
    public void LaunchAndShutdown(string installerPath) => Launched = installerPath;
}

internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "odb-test-" + Guid.NewGuid().ToString("N"));

    public TempFolder() => Directory.CreateDirectory(Path);

    /// <summary>
    /// Prepends the folder path to the given parts.
    /// </summary>
    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public void Dispose()
    {
        try
        {
            // Only IOException is swallowed, so a file still held open does not fail the test;
            // other exceptions still propagate.
            Directory.Delete(Path, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
