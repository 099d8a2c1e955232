/*
 * Exercises the program's jobs through MainViewModel against the collection's dcmqrscp and HTTP
 * server. Each test builds a fresh view model with StartAsync. The data folder is shared across
 * the collection, so saved nodes, library entries, settings and history carry over from test to
 * test; PacsNodeAsync therefore reuses the test PACS node if it is already saved. Background work
 * is awaited by polling: WaitUntilAsync re-checks a condition and WaitForHistoryAsync refreshes
 * the history each round. Some tests start a second view model to show what was persisted.
 */
using System.Security.Cryptography;
using System.Text;
using OpenDicomBurn.Domain;
using OpenDicomBurn.Infrastructure.Persistence;
using OpenDicomBurn.Tests.Application;
using OpenDicomBurn.Tests.Infrastructure;
using OpenDicomBurn.Wpf.ViewModels;
using Xunit;

namespace OpenDicomBurn.Tests.Program;

/// <summary>One test per job of the program, through MainViewModel against dcmqrscp.</summary>
[Collection("program")]
public sealed class ProgramJobTests(ProgramFixture program)
{
    private PacsFixture Pacs => program.Pacs;

    /// <summary>
    /// Checks every 50 ms for at most 600 rounds, about 30 seconds, then checks once more so a
    /// timeout fails with the given description.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition, string what)
    {
        for (int i = 0; i < 600 && !condition(); i++)
        {
            await Task.Delay(50);
        }

        Assert.True(condition(), "Timed out waiting for " + what);
    }

    /// <summary>
    /// History rows are only seen after an explicit refresh, so each round refreshes before
    /// matching.
    /// </summary>
    private static async Task WaitForHistoryAsync(MainViewModel main, Func<JobHistoryRowViewModel, bool> match)
    {
        for (int i = 0; i < 600; i++)
        {
            await main.History.RefreshCommand.ExecuteAsync(null);
            if (main.History.Records.Any(match))
            {
                return;
            }

            await Task.Delay(50);
        }

        Assert.Fail("Timed out waiting for the history record.");
    }

    /// <summary>
    /// Every test gets its view model from here, so initialization has run before any command is
    /// used.
    /// </summary>
    private static async Task<MainViewModel> StartAsync()
    {
        var main = ProgramFixture.BuildMainViewModel();
        await main.InitializeAsync();
        return main;
    }

    /// <summary>The node for the test PACS, added through the PACS nodes panel the first time.</summary>
    private async Task<PacsNodeEditViewModel> PacsNodeAsync(MainViewModel main)
    {
        // The fixture's port identifies the test PACS node saved by an earlier test.
        var existing = main.Nodes.Nodes.FirstOrDefault(n => n.Port == Pacs.Port);
        if (existing is not null)
        {
            return existing;
        }

        // AddCommand selects the new row, which the tuple assignment below fills before it is
        // saved.
        main.Nodes.AddCommand.Execute(null);
        var node = main.Nodes.Selected!;
        (node.DisplayName, node.Host, node.Port, node.CalledAet) = ("Test PACS", "127.0.0.1", Pacs.Port, PacsFixture.AeTitle);
        await main.Nodes.SaveCommand.ExecuteAsync(null);
        return node;
    }

    private async Task<StudyRowViewModel> FindStudyAsync(MainViewModel main, string patientId)
    {
        await PacsNodeAsync(main);
        main.Query.PatientId = patientId;
        await main.Query.SearchCommand.ExecuteAsync(null);
        // Assert.Single both checks that exactly one study matched and returns it.
        return Assert.Single(main.Query.Studies);
    }

    private async Task RetrieveAsync(MainViewModel main, string patientId)
    {
        var study = await FindStudyAsync(main, patientId);
        study.IsSelected = true;
        // The command returns without waiting for the job; the test takes Jobs[0] as the row just
        // queued.
        main.Query.RetrieveCommand.Execute(null);
        var row = main.Jobs.Jobs[0];
        // StartsWith accepts any completed status text, such as "Completed (2 images)".
        await WaitUntilAsync(() => row.Status.StartsWith("Completed"), "the retrieve");
    }

    [Fact]
    public async Task Nodes_are_added_saved_refused_as_duplicates_and_deleted()
    {
        var main = await StartAsync();
        main.Nodes.AddCommand.Execute(null);
        var first = main.Nodes.Selected!;
        (first.DisplayName, first.Host, first.CalledAet) = ("Node one", "node1.example", "AE1");
        await main.Nodes.SaveCommand.ExecuteAsync(null);
        Assert.Null(main.Nodes.ValidationMessage);

        main.Nodes.AddCommand.Execute(null);
        var duplicate = main.Nodes.Selected!;
        (duplicate.Host, duplicate.CalledAet) = ("NODE1.EXAMPLE", "ae1");
        await main.Nodes.SaveCommand.ExecuteAsync(null);
        Assert.Contains("already exists", main.Nodes.ValidationMessage);
        // Deletes the selected, refused duplicate so that it is not left behind.
        await main.Nodes.DeleteCommand.ExecuteAsync(null);

        main.Nodes.Selected = first;
        first.DisplayName = "Node one renamed";
        await main.Nodes.SaveCommand.ExecuteAsync(null);
        Assert.Null(main.Nodes.ValidationMessage);
        // A second view model reads the same data folder, showing the rename was stored.
        var reloaded = await StartAsync();
        Assert.Equal("Node one renamed", Assert.Single(reloaded.Nodes.Nodes, n => n.Id == first.Id).DisplayName);
        // The saved node also appears, selected, among the query's node options.
        Assert.Contains(reloaded.Query.NodeOptions, option => option.Id == first.Id && option.IsSelected);

        reloaded.Nodes.Selected = reloaded.Nodes.Nodes.First(n => n.Id == first.Id);
        await reloaded.Nodes.DeleteCommand.ExecuteAsync(null);
        // A third start confirms that neither node is stored any more.
        Assert.DoesNotContain((await StartAsync()).Nodes.Nodes, n => n.Id == first.Id || n.Id == duplicate.Id);
    }

    [Fact]
    public async Task Test_connection_reports_success_with_latency_on_the_tested_node()
    {
        var main = await StartAsync();
        // The chained assignment selects the test PACS node and keeps it as the node under test.
        var tested = main.Nodes.Selected = await PacsNodeAsync(main);

        // Adding a node while the echo runs selects the new row; the result still lands on the
        // tested one.
        Task echo = main.Nodes.TestConnectionCommand.ExecuteAsync(null);
        main.Nodes.AddCommand.Execute(null);
        await echo;

        // For example "Success (12ms)"; nothing else may surround it.
        Assert.Matches(@"^Success \(\d+ms\)$", tested.StatusText);
        // The row added during the echo has no status text of its own.
        Assert.Null(main.Nodes.Selected!.StatusText);
    }

    [Fact]
    public async Task Empty_query_waits_for_confirmation_and_a_failing_node_does_not_hide_results()
    {
        var main = await StartAsync();
        await PacsNodeAsync(main);
        main.Nodes.AddCommand.Execute(null);
        var broken = main.Nodes.Selected!;
        (broken.DisplayName, broken.Host, broken.Port, broken.CalledAet) = ("Broken", "127.0.0.1", PacsFixture.FreePort(), "X");
        await main.Nodes.SaveCommand.ExecuteAsync(null);

        // With no criteria set, the search only shows the confirmation and lists nothing.
        await main.Query.SearchCommand.ExecuteAsync(null);
        Assert.True(main.Query.EmptyQueryConfirmationVisible);
        Assert.Empty(main.Query.Studies);
        await main.Query.ConfirmEmptyQueryCommand.ExecuteAsync(null);

        Assert.False(main.Query.EmptyQueryConfirmationVisible);
        // The working node's two patients are listed even though Broken failed.
        Assert.Equal(["DOE^JANE", "SMITH^JOHN"], main.Query.Studies.Select(s => s.PatientName).Order());
        // StudyB's date 20230102 is shown as "2023-01-02".
        Assert.Equal("2023-01-02", main.Query.Studies.Single(s => s.PatientId == "PAT002").StudyDateText);
        Assert.StartsWith("2 studies found. Broken failed: ", main.Query.StatusText);
        // Deletes the selected node so Broken does not stay saved for later tests.
        await main.Nodes.DeleteCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task Selecting_a_study_lists_its_series()
    {
        var main = await StartAsync();
        var study = await FindStudyAsync(main, "PAT001");

        main.Query.SelectedStudy = study;

        // The series list fills after the selection, so it is polled for.
        await WaitUntilAsync(() => main.Query.Series.Count == 1, "the series");
        // StudyA's instances all belong to one CT series numbered 1.
        Assert.Equal(("CT", "1"), (main.Query.Series[0].Modality, main.Query.Series[0].SeriesNumber));
    }

    [Fact]
    public async Task Retrieve_completes_into_the_library_tree_and_the_history()
    {
        var main = await StartAsync();

        await RetrieveAsync(main, "PAT001");

        // StudyA has two instances in the fixture, hence "2 images".
        Assert.Equal("Completed (2 images)", main.Jobs.Jobs[0].Status);
        await main.Library.RefreshCommand.ExecuteAsync(null);
        var patient = Assert.Single(main.Library.Patients, p => p.Label == "DOE^JANE (PAT001)");
        Assert.Equal("Series 1 (CT) - 2 instance(s)", patient.Studies.Single().Series.Single().Label);
        // No error text: the study came by C-MOVE through the program's own Store SCP, not the C-GET fallback.
        await WaitForHistoryAsync(main, r => r.StudyInstanceUids == PacsFixture.StudyA && r.PatientName == "DOE^JANE" && r.ErrorText is null);
    }

    [Fact]
    public async Task Retrieve_and_export_to_an_iso_image_and_to_a_folder_are_verified()
    {
        using var output = new TempFolder();
        var main = await StartAsync();
        var node = await PacsNodeAsync(main);
        // Confirming the empty query lists every study on the test PACS, and all of them are
        // selected next.
        await main.Query.ConfirmEmptyQueryCommand.ExecuteAsync(null);
        foreach (var study in main.Query.Studies)
        {
            study.IsSelected = true;
        }

        main.Query.IsoOutputPath = output.Combine("both.iso");
        main.Query.ExportIsoCommand.Execute(null);
        // The ISO export has added two rows, taken here before the USB job adds another.
        var isoRows = main.Jobs.Jobs.Take(2).ToList();
        Directory.CreateDirectory(output.Combine("player"));
        File.WriteAllText(output.Combine("player", "viewer.exe"), "viewer");
        // Queues StudyB's retrieve and a copy to the "usb" folder together with the player folder.
        main.Jobs.EnqueueRetrieveAndCopyToUsb(node.ToDomain(), node.DisplayName, PacsFixture.StudyB, output.Combine("usb"), playerFolderPath: output.Combine("player"));
        var usbRow = main.Jobs.Jobs[0];

        await WaitUntilAsync(() => isoRows.All(r => r.Status.Contains("Completed & verified")) && usbRow.Status.Contains("Completed & verified"), "both exports");
        // Both ISO rows report the same total, since the two studies share one image.
        Assert.All(isoRows, r => Assert.EndsWith("Completed & verified (4 files total).", r.Status));
        Assert.True(File.Exists(output.Combine("both.iso")));
        Assert.Equal("Retrieved (1 image) -> Completed & verified (3 files).", usbRow.Status);
        Assert.True(File.Exists(output.Combine("usb", "DICOMDIR")));
        Assert.True(File.Exists(output.Combine("usb", "viewer.exe")));
    }

    [Fact]
    public async Task Library_entries_are_deleted_only_after_confirmation()
    {
        var main = await StartAsync();
        await RetrieveAsync(main, "PAT002");
        await main.Library.RefreshCommand.ExecuteAsync(null);

        // Delete only opens the prompt with the patient's label; Cancel closes it and the patient
        // stays listed.
        main.Library.Selected = main.Library.Patients.Single(p => p.Label == "SMITH^JOHN (PAT002)");
        main.Library.DeleteCommand.Execute(null);
        Assert.True(main.Library.DeleteConfirmationVisible);
        Assert.Equal("SMITH^JOHN (PAT002)", main.Library.PendingDeleteLabel);
        main.Library.CancelDeleteCommand.Execute(null);
        await main.Library.RefreshCommand.ExecuteAsync(null);
        Assert.Contains(main.Library.Patients, p => p.Label == "SMITH^JOHN (PAT002)");

        // A file that can't be removed (immutable, as root here) stops the delete: the prompt
        // closes, the status says why and the patient stays listed.
        var patient = main.Library.Patients.Single(p => p.Label == "SMITH^JOHN (PAT002)");
        // Any one file of the patient is enough to block the delete.
        string locked = Directory.GetFiles(patient.DirectoryPath, "*", SearchOption.AllDirectories)[0];
        // The immutable flag is cleared in finally so the later delete and the folder cleanup can
        // remove the file.
        PacsFixture.Run("chattr", $"+i {locked}");
        try
        {
            main.Library.Selected = patient;
            main.Library.DeleteCommand.Execute(null);
            await main.Library.ConfirmDeleteCommand.ExecuteAsync(null);
        }
        finally
        {
            PacsFixture.Run("chattr", $"-i {locked}");
        }

        Assert.False(main.Library.DeleteConfirmationVisible);
        Assert.StartsWith("Delete failed: ", main.Library.StatusText);
        Assert.Contains(main.Library.Patients, p => p.Label == "SMITH^JOHN (PAT002)");

        // With the flag cleared the same delete now succeeds.
        main.Library.Selected = main.Library.Patients.Single(p => p.Label == "SMITH^JOHN (PAT002)");
        main.Library.DeleteCommand.Execute(null);
        await main.Library.ConfirmDeleteCommand.ExecuteAsync(null);
        Assert.DoesNotContain(main.Library.Patients, p => p.Label == "SMITH^JOHN (PAT002)");

        // Clear-all uses the same confirmation, labelled "the entire library".
        main.Library.ClearAllCommand.Execute(null);
        Assert.Equal("the entire library", main.Library.PendingDeleteLabel);
        await main.Library.ConfirmDeleteCommand.ExecuteAsync(null);
        Assert.Empty(main.Library.Patients);
    }

    [Fact]
    public async Task History_lists_past_jobs_by_filter()
    {
        var main = await StartAsync();
        await RetrieveAsync(main, "PAT002");
        await WaitForHistoryAsync(main, r => r.PatientId == "PAT002");

        // Lowercase "smith" matches "SMITH^JOHN", and the filter applies as soon as it is set,
        // with no refresh.
        main.History.FilterText = "smith";
        Assert.NotEmpty(main.History.Records);
        Assert.All(main.History.Records, r => Assert.Equal("SMITH^JOHN", r.PatientName));

        main.History.FilterText = "no such patient";
        Assert.Empty(main.History.Records);
    }

    [Fact]
    public async Task Settings_list_every_error_and_persist_a_valid_save_keeping_other_fields()
    {
        var main = await StartAsync();
        // The port comes from the settings.json written by ProgramFixture.
        Assert.Equal(Pacs.StoreScpPort, main.Settings.LocalStoragePort);

        (main.Settings.LocalAeTitle, main.Settings.LocalStoragePort, main.Settings.LibraryStorageRoot) = ("", 0, "");
        await main.Settings.SaveCommand.ExecuteAsync(null);
        Assert.Equal(3, main.Settings.ValidationMessage!.Split(Environment.NewLine).Length);

        // Serving version 8.0.0 and then skipping it stores SkippedUpdateVersion, which the valid
        // save below must keep.
        program.HttpFiles["/manifest.json"] = Encoding.UTF8.GetBytes($$"""{"version": "8.0.0", "sha256": "00", "downloadUrl": "{{program.HttpBase}}/setup.exe"}""");
        await main.Update.CheckAsync();
        await main.Update.SkipCommand.ExecuteAsync(null);
        using var library = new TempFolder();
        (main.Settings.LocalAeTitle, main.Settings.LocalStoragePort, main.Settings.LibraryStorageRoot, main.Settings.DateFormat) = ("ODB2", Pacs.StoreScpPort, library.Path, "dd.MM.yyyy");
        await main.Settings.SaveCommand.ExecuteAsync(null);

        Assert.StartsWith("Settings saved.", main.Settings.ValidationMessage);
        var saved = await new JsonSettingsRepository(Path.Combine(program.DataFolder, "settings.json")).LoadAsync();
        // The save changes the edited fields but keeps the manifest URL and the skipped version.
        Assert.Equal(("ODB2", library.Path, "dd.MM.yyyy", program.HttpBase + "/manifest.json", "8.0.0"), (saved.LocalAeTitle, saved.LibraryStorageRoot, saved.DateFormat, saved.UpdateManifestUrl, saved.SkippedUpdateVersion));
    }

    [Fact]
    public async Task Players_are_added_offered_for_media_remembered_and_deleted()
    {
        using var source = new TempFolder();
        File.WriteAllText(source.Combine("viewer.exe"), "viewer");
        var main = await StartAsync();
        (main.DicomPlayers.NewPlayerName, main.DicomPlayers.SourceFolderPath) = ("Viewer", source.Path);

        // Adding copies the folder into the data folder's Players/Viewer, the path locked further
        // down.
        await main.DicomPlayers.AddCommand.ExecuteAsync(null);
        Assert.Contains("Viewer", main.DicomPlayers.Players);
        Assert.Contains("Viewer", main.Media.AvailableDicomPlayers);
        (main.DicomPlayers.NewPlayerName, main.DicomPlayers.SourceFolderPath) = ("Viewer", source.Combine("missing"));
        await main.DicomPlayers.AddCommand.ExecuteAsync(null);
        Assert.Equal(2, main.DicomPlayers.ValidationMessage!.Split(Environment.NewLine).Length);

        // Choosing a player for media saves it as the default in the background, so the file is
        // polled.
        main.Media.SelectedDicomPlayerName = "Viewer";
        var settings = new JsonSettingsRepository(Path.Combine(program.DataFolder, "settings.json"));
        await WaitUntilAsync(() => settings.LoadAsync().Result.DefaultDicomPlayerName == "Viewer", "the default player to be saved");
        // Saving the default player keeps the store port from the fixture's settings.
        Assert.Equal(Pacs.StoreScpPort, (await settings.LoadAsync()).LocalStoragePort);

        // A player file that can't be removed stops the delete with a message, not an exception.
        string locked = Path.Combine(program.DataFolder, "Players", "Viewer", "viewer.exe");
        PacsFixture.Run("chattr", $"+i {locked}");
        try
        {
            main.DicomPlayers.SelectedPlayer = "Viewer";
            // The locked file makes the delete fail with a message while the player stays listed.
            main.DicomPlayers.DeleteCommand.Execute(null);
        }
        finally
        {
            PacsFixture.Run("chattr", $"-i {locked}");
        }

        Assert.StartsWith("Delete failed: ", main.DicomPlayers.ValidationMessage);
        Assert.Contains("Viewer", main.DicomPlayers.Players);

        main.DicomPlayers.SelectedPlayer = "Viewer";
        main.DicomPlayers.DeleteCommand.Execute(null);
        Assert.DoesNotContain("Viewer", main.DicomPlayers.Players);
        Assert.DoesNotContain("Viewer", main.Media.AvailableDicomPlayers);
        // With its player gone, the media selection falls back to NoDicomPlayerOption.
        Assert.Equal(MediaViewModel.NoDicomPlayerOption, main.Media.SelectedDicomPlayerName);
    }

    [Fact]
    public async Task Media_targets_refresh_and_an_export_without_a_target_queues_nothing()
    {
        var main = await StartAsync();

        main.Media.RefreshMediaTargetsCommand.Execute(null);

        // The test expects no optical drive on the machine running it.
        Assert.Empty(main.Media.OpticalDrives);
        Assert.False(main.Media.IsBurnerAvailable);
        // The removable drive count must match the ready removable drives DriveInfo reports.
        Assert.Equal(DriveInfo.GetDrives().Count(d => d.DriveType == DriveType.Removable && d.IsReady), main.Media.RemovableDrives.Count);
        (await FindStudyAsync(main, "PAT002")).IsSelected = true;
        int jobs = main.Jobs.Jobs.Count;
        // With no optical drive selected the disc export only sets a status and queues no job.
        main.Query.ExportDiscCommand.Execute(null);
        Assert.Equal("No optical drive is selected.", main.Query.StatusText);
        Assert.Equal(jobs, main.Jobs.Jobs.Count);
    }

    [Fact]
    public async Task Update_is_offered_fails_a_bad_checksum_and_stays_hidden_once_skipped()
    {
        // The served installer is "installer", but the manifest carries the SHA-256 of "other", so
        // the hashes cannot match.
        program.HttpFiles["/setup.exe"] = Encoding.ASCII.GetBytes("installer");
        program.HttpFiles["/manifest.json"] = Encoding.UTF8.GetBytes($$"""
            {"version": "9.0.0", "sha256": "{{Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes("other")))}}", "downloadUrl": "{{program.HttpBase}}/setup.exe"}
            """);
        var main = await StartAsync();

        await main.Update.CheckAsync();
        Assert.True(main.Update.IsUpdateAvailable);
        // 9.0.0 is newer than the program and is offered as optional.
        Assert.Equal(("9.0.0", false), (main.Update.AvailableVersion, main.Update.IsMandatory));

        await main.Update.InstallCommand.ExecuteAsync(null);
        Assert.Equal("The downloaded update failed its integrity check and won't be installed.", main.Update.StatusText);

        // Skipping hides the offer, and a restarted view model still hides it because the skip was
        // stored.
        await main.Update.SkipCommand.ExecuteAsync(null);
        Assert.False(main.Update.IsUpdateAvailable);
        var restarted = await StartAsync();
        await restarted.Update.CheckAsync();
        Assert.False(restarted.Update.IsUpdateAvailable);
    }
}
