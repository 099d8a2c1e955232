/*
 * Checks the rules of the query, settings, update and export services against small fakes. Queries
 * go through ScriptedQueryClient scripts picked by host, so a failing, hanging or silent node can
 * sit beside a good one. Settings use an in-memory repository and a port probe that always fails.
 * Updates use a fixed manifest and fixed installer bytes. Export uses a fixed file list, a media
 * builder that only records its flag, and a burner that throws if reached.
 */
using System.Security.Cryptography;
using OpenDicomBurn.Application;
using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain;
using OpenDicomBurn.Domain.Jobs;
using OpenDicomBurn.Domain.Updates;
using Xunit;

namespace OpenDicomBurn.Tests.Application;

public sealed class ServiceRuleTests
{
    /// <summary>
    /// The host picks the ScriptedQueryClient script; port and AE title are fixed and never
    /// checked.
    /// </summary>
    private static PacsNode NodeAt(string host) => new() { Id = Guid.NewGuid(), Host = host, Port = 104, CalledAet = "AE" };

    [Fact]
    public async Task Query_guards_empty_criteria_and_isolates_failing_nodes()
    {
        var client = new ScriptedQueryClient();
        client.ByHost["good"] = ct => ScriptedQueryClient.Studies(5, ct);
        client.ByHost["bad"] = ct => ScriptedQueryClient.Throwing("connection refused", ct);
        var service = new QueryService(client);
        PacsNode good = NodeAt("good"), bad = NodeAt("bad");

        // Empty criteria without confirmation throw before any C-FIND is sent, so FindCalls stays
        // 0.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.QueryAsync([good], new QueryCriteria()));
        Assert.Equal(0, client.FindCalls);

        // Results follow the node order given. The failing node yields its exception message, and
        // MaxResults 2 cuts the good node's 5 studies to 2.
        var results = await service.QueryAsync([bad, good], new QueryCriteria { PatientId = "X", MaxResults = 2 });

        Assert.Equal((bad.Id, false, "connection refused"), (results[0].NodeId, results[0].Success, results[0].ErrorMessage));
        Assert.Equal((good.Id, true, 2), (results[1].NodeId, results[1].Success, results[1].Studies.Count));
    }

    [Fact]
    public async Task Query_stall_keeps_received_studies_and_fails_a_silent_node()
    {
        var client = new ScriptedQueryClient();
        client.ByHost["partial"] = ct => ScriptedQueryClient.StudiesThenHang(1, ct);
        client.ByHost["silent"] = ct => ScriptedQueryClient.StudiesThenHang(0, ct);
        // Each node gets 100 ms. The empty criteria pass here because confirmEmptyCriteria is set.
        var service = new QueryService(client, perNodeTimeout: TimeSpan.FromMilliseconds(100));

        var results = await service.QueryAsync([NodeAt("partial"), NodeAt("silent")], new QueryCriteria(), confirmEmptyCriteria: true);

        // A node that times out after one study keeps it and counts as a success; a node that
        // times out with none fails.
        Assert.Equal((true, 1), (results[0].Success, results[0].Studies.Count));
        Assert.False(results[1].Success);
        Assert.StartsWith("Query timed out", results[1].ErrorMessage);
    }

    [Fact]
    public async Task Settings_refuse_a_port_that_cannot_be_bound_unless_told_to_skip_the_probe()
    {
        var repository = new MemorySettingsRepository();
        // The probe returns false for any port, so the bind check always fails.
        var service = new SettingsService(repository, _ => false);

        var busyPort = await service.SaveAsync(new AppSettings { LibraryStorageRoot = "/lib", DateFormat = "yy" });
        var skipped = service.Validate(new AppSettings { LibraryStorageRoot = "/lib" }, skipPortBindCheck: true);

        // Both errors come back in this order, the first naming port 11112 although the test set
        // no port, and nothing reaches the repository. With the probe skipped, settings holding
        // only a library root pass validation.
        Assert.Equal(["Port 11112 is already in use or cannot be bound.", "Date format must be one of: yyyy-MM-dd, dd.MM.yyyy, dd/MM/yyyy, MM/dd/yyyy."], busyPort.Errors);
        Assert.Null(repository.Saved);
        Assert.True(skipped.IsValid);
    }

    [Fact]
    public async Task Update_check_ignores_a_skip_for_a_mandatory_version_and_a_verified_install_launches()
    {
        var current = new Version(1, 0, 0);
        var critical = new UpdateManifest { Version = "1.2.0", MinimumVersion = "1.1.0" };
        var none = new RecordingLauncher();

        // The second argument, 1.2.0, equals the offered version. Because 1.0.0 is below the
        // minimum 1.1.0, the update is still reported as available and mandatory.
        var forced = await new UpdateService(new FakeUpdateSource(critical), new BytesDownloader([]), none).CheckForUpdateAsync(current, "1.2.0");
        Assert.True(forced.IsUpdateAvailable && forced.IsMandatory);

        byte[] installer = [1, 2, 3];
        var launcher = new RecordingLauncher();
        var service = new UpdateService(new FakeUpdateSource(null), new BytesDownloader(installer), launcher);
        // The manifest carries the lower-case hex SHA-256 of the three installer bytes, so the
        // downloaded file matches and the launcher records its path.
        var good = await service.DownloadAndInstallAsync(new UpdateManifest { Version = "1.1.0", Sha256 = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant(), DownloadUrl = "http://127.0.0.1/setup.exe" });
        Assert.True(good.Success);
        Assert.NotNull(launcher.Launched);
    }

    /// <summary>
    /// Returns the same files whatever root or UID is asked for; with none given it yields an empty
    /// list.
    /// </summary>
    private sealed class FixedLocator(params string[] files) : ILibraryStudyLocator
    {
        public Task<IReadOnlyList<string>> FindInstanceFilesAsync(string libraryStorageRoot, string studyInstanceUid, CancellationToken cancellationToken)
            => Task.FromResult<IReadOnlyList<string>>(files);
    }

    private sealed class FolderOnlyBuilder : IMediaSetBuilder
    {
        public bool? Transcode { get; private set; }

        /// <summary>
        /// Records the transcode flag and creates the output folder, then reports success without
        /// reading any source file.
        /// </summary>
        public Task<MediaSetResult> BuildAsync(IReadOnlyList<string> sourceDicomFilePaths, string outputRoot, bool transcodeToExplicitVrLittleEndian, CancellationToken cancellationToken)
        {
            Transcode = transcodeToExplicitVrLittleEndian;
            Directory.CreateDirectory(outputRoot);
            return Task.FromResult(new MediaSetResult(1, 1, 1, sourceDicomFilePaths.Count));
        }
    }

    /// <summary>
    /// Both members throw NotSupportedException; none of the tests here expect either one to be
    /// reached.
    /// </summary>
    private sealed class UnusedBurner : IDiscBurner, IFolderCopier
    {
        public Task<DiscBurnResult> BurnAsync(string sourceDirectory, string outputPath, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<DiscBurnResult> CopyAsync(string sourceDirectory, string destinationDirectory, CancellationToken cancellationToken) => throw new NotSupportedException();
    }

    [Fact]
    public async Task Export_fails_without_library_files_or_without_an_optical_burner()
    {
        var burner = new UnusedBurner();
        var empty = new MediaExportService(new FixedLocator(), new FolderOnlyBuilder(), burner, burner, "/lib");
        var builder = new FolderOnlyBuilder();
        var noOptical = new MediaExportService(new FixedLocator("/lib/a.dcm"), builder, burner, burner, "/lib");

        // Neither call finds library files, so the single-study ISO and the two-study folder copy
        // both fail with a no-files message.
        var single = await empty.BurnIsoAsync("1.2", "/tmp/x.iso", CancellationToken.None);
        var batch = await empty.CopyToFolderAsync(["1.2", "1.3"], "/tmp/out", CancellationToken.None);
        var disc = await noOptical.BurnToDiscAsync("1.2", "recorder", CancellationToken.None);

        Assert.Equal("No files found in the library for this study. Retrieve it first.", single.ErrorMessage);
        Assert.Contains("selected studies", batch.ErrorMessage);
        Assert.Equal("No optical burner is configured on this installation.", disc.ErrorMessage);
        // The build ran, with transcoding requested, before the missing optical burner was
        // reported.
        Assert.True(builder.Transcode);
    }
}
