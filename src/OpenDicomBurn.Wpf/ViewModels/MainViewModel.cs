/*
 * Builds each panel's view model from the injected services and exposes them as properties for
 * binding. Some view models receive others, so construction order matters: Nodes, Jobs and Media
 * exist before Query gets them. A change to the DICOM player list rebuilds the Media dropdown.
 * InitializeAsync then loads the panels one after another.
 */
using System;
using System.Threading.Tasks;
using OpenDicomBurn.Application;
using OpenDicomBurn.Application.Abstractions;

namespace OpenDicomBurn.Wpf.ViewModels;

public sealed class MainViewModel
{
    public NodesViewModel Nodes { get; }

    public QueryViewModel Query { get; }

    public JobsViewModel Jobs { get; }

    public MediaViewModel Media { get; }

    public LibraryViewModel Library { get; }

    public SettingsViewModel Settings { get; }

    public HistoryViewModel History { get; }

    public DicomPlayersViewModel DicomPlayers { get; }

    public UpdateViewModel Update { get; }

    public MainViewModel(
        PacsNodeService pacsNodeService,
        QueryService queryService,
        RetrieveService retrieveService,
        JobQueue jobQueue,
        MediaExportService mediaExportService,
        ILibraryTreeScanner libraryTreeScanner,
        string libraryStorageRoot,
        SettingsService settingsService,
        JobHistoryService jobHistoryService,
        IRemovableDriveEnumerator removableDriveEnumerator,
        IOpticalDriveEnumerator opticalDriveEnumerator,
        DicomPlayerService dicomPlayerService,
        UpdateService updateService,
        Version appVersion,
        string initialDefaultDicomPlayerName,
        string dateFormat = "yyyy-MM-dd")
    {
        Nodes = new NodesViewModel(pacsNodeService);
        // The same dateFormat, "yyyy-MM-dd" unless given, goes to Jobs, Query and History.
        Jobs = new JobsViewModel(retrieveService, jobQueue, jobHistoryService, mediaExportService, dateFormat);
        Media = new MediaViewModel(
            removableDriveEnumerator, opticalDriveEnumerator, dicomPlayerService, settingsService, initialDefaultDicomPlayerName);
        // Query must be built after Nodes, Jobs and Media, since it takes those properties; built
        // earlier, it would receive null.
        Query = new QueryViewModel(queryService, Nodes, Jobs, Media, dateFormat);
        // libraryStorageRoot is both the folder Library scans and the folder its ClearAll deletes.
        Library = new LibraryViewModel(libraryTreeScanner, libraryStorageRoot);
        Settings = new SettingsViewModel(settingsService);
        History = new HistoryViewModel(jobHistoryService, dateFormat);
        DicomPlayers = new DicomPlayersViewModel(dicomPlayerService);
        Update = new UpdateViewModel(updateService, settingsService, appVersion);

        // Keep the Media panel's DICOM-player dropdown in sync with the set of
        // installed players.
        DicomPlayers.Players.CollectionChanged += (_, _) => Media.RefreshDicomPlayers();
    }

    public async Task InitializeAsync()
    {
        // Each load awaits the one before it, so an exception in one skips the later ones.
        await Nodes.LoadAsync();
        // Library and History are refreshed through their generated commands, with null as the
        // unused parameter.
        await Library.RefreshCommand.ExecuteAsync(null);
        await Settings.LoadAsync();
        await History.RefreshCommand.ExecuteAsync(null);
    }
}
