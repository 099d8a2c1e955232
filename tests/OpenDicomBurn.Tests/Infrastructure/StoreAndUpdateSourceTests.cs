/*
 * Tests the JSON job history and settings repositories and the HTTP update manifest source, each
 * against a temporary folder or a one-request HttpListener on loopback.
 */
using System.Net;
using OpenDicomBurn.Domain.Jobs;
using OpenDicomBurn.Infrastructure.Persistence;
using OpenDicomBurn.Infrastructure.Updates;
using OpenDicomBurn.Tests.Application;
using Xunit;

namespace OpenDicomBurn.Tests.Infrastructure;

public sealed class StoreAndUpdateSourceTests
{
    [Fact]
    public async Task History_keeps_every_concurrent_save_and_reads_newest_first()
    {
        using var temp = new TempFolder();
        var repository = new JsonJobHistoryRepository(temp.Combine("data", "history.json"));
        var start = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // Twenty records finish one minute apart and have study UIDs "1.0" to "1.19", so their
        // order can be checked through the UIDs.
        var records = Enumerable.Range(0, 20)
            .Select(i => new JobRecord(Guid.NewGuid(), Guid.Empty, "node", "1." + i, JobState.Completed, start, start.AddMinutes(i), 1, 0, null, null, null, null))
            .ToList();

        // Each save runs on its own pool task so the saves can overlap; every one of the 20 must
        // end up in the file.
        await Task.WhenAll(records.Select(record => Task.Run(() => repository.SaveAsync(record))));

        // A second repository over the same path reads the file from disk, not the first
        // instance's state.
        var saved = await new JsonJobHistoryRepository(temp.Combine("data", "history.json")).GetAllAsync();
        // Newest first means the record finished last, "1.19", comes first and "1.0" comes last.
        Assert.Equal(records.OrderByDescending(r => r.CompletedAt).Select(r => r.StudyInstanceUids), saved.Select(r => r.StudyInstanceUids));
    }

    [Fact]
    public async Task Settings_start_from_their_defaults_when_no_file_exists()
    {
        using var temp = new TempFolder();

        var settings = await new JsonSettingsRepository(temp.Combine("settings.json")).LoadAsync();

        // With no settings.json these five defaults are expected, including an empty library root
        // and no manifest URL.
        Assert.Equal(("OPENDICOMBURN", 11112, "", "yyyy-MM-dd", null), (settings.LocalAeTitle, settings.LocalStoragePort, settings.LibraryStorageRoot, settings.DateFormat, settings.UpdateManifestUrl));
    }

    [Fact]
    public async Task Manifest_source_gives_null_for_a_manifest_the_server_does_not_have()
    {
        int port = PacsFixture.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers exactly one request with 404 and closes it.
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = 404;
            context.Response.Close();
        });
        using var http = new HttpClient();

        var missing = await new HttpUpdateManifestSource(http, $"http://127.0.0.1:{port}/manifest.json").FetchAsync();
        // Awaiting the server task ensures the request was actually made and answered.
        await serve;

        Assert.Null(missing);
        // A null manifest URL also yields null, with no request sent.
        Assert.Null(await new HttpUpdateManifestSource(http, null).FetchAsync());
    }
}
