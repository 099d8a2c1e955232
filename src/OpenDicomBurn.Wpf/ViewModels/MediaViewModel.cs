using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OpenDicomBurn.Application;
using OpenDicomBurn.Application.Abstractions;

namespace OpenDicomBurn.Wpf.ViewModels;

public sealed partial class MediaViewModel : ObservableObject
{
    /// <summary>Sentinel label for the dropdown's "no DICOM player" entry.</summary>
    public const string NoDicomPlayerOption = "None";

    private readonly IRemovableDriveEnumerator _removableDriveEnumerator;
    private readonly IOpticalDriveEnumerator _opticalDriveEnumerator;
    private readonly DicomPlayerService _dicomPlayerService;
    private readonly SettingsService _settingsService;

    /// <summary>While <c>true</c>, changing <see cref="SelectedDicomPlayerName"/> does not
    /// persist the choice. Used during startup to avoid writing the initial selection
    /// back to disk.</summary>
    private bool _suppressDefaultPlayerPersist;

    public ObservableCollection<RemovableDriveRowViewModel> RemovableDrives { get; } = new();

    public ObservableCollection<OpticalDriveRowViewModel> OpticalDrives { get; } = new();

    public ObservableCollection<string> AvailableDicomPlayers { get; } = new();

    [ObservableProperty]
    private RemovableDriveRowViewModel? _selectedRemovableDrive;

    [ObservableProperty]
    private OpticalDriveRowViewModel? _selectedOpticalDrive;

    [ObservableProperty]
    private string? _selectedDicomPlayerName;

    /// <summary><c>true</c> when at least one optical drive is installed.</summary>
    public bool IsBurnerAvailable => OpticalDrives.Count > 0;

    /// <summary>Folder path of the currently-selected DICOM player (if any). <c>null</c>
    /// when nothing or the sentinel is selected.</summary>
    public string? SelectedDicomPlayerFolderPath
        => string.IsNullOrEmpty(SelectedDicomPlayerName) || SelectedDicomPlayerName == NoDicomPlayerOption
            ? null
            : _dicomPlayerService.GetPlayerFolderPath(SelectedDicomPlayerName);

    public MediaViewModel(
        IRemovableDriveEnumerator removableDriveEnumerator,
        IOpticalDriveEnumerator opticalDriveEnumerator,
        DicomPlayerService dicomPlayerService,
        SettingsService settingsService,
        string initialDefaultDicomPlayerName)
    {
        _removableDriveEnumerator = removableDriveEnumerator;
        _opticalDriveEnumerator = opticalDriveEnumerator;
        _dicomPlayerService = dicomPlayerService;
        _settingsService = settingsService;

        RefreshRemovableDrives();
        RefreshOpticalDrives();

        // The flag must be cleared again afterwards, or later user choices would never be saved.
        _suppressDefaultPlayerPersist = true;
        RefreshDicomPlayers(initialDefaultDicomPlayerName);
        _suppressDefaultPlayerPersist = false;
    }

    [RelayCommand]
    private void RefreshMediaTargets()
    {
        RefreshRemovableDrives();
        RefreshOpticalDrives();
    }

    private void RefreshRemovableDrives()
    {
        // Rebuilding creates new row objects, so the old choice is matched by RootPath, not by
        // reference. With no drives left, the selection becomes null.
        string? previouslySelectedRoot = SelectedRemovableDrive?.RootPath;

        RemovableDrives.Clear();
        foreach (var drive in _removableDriveEnumerator.GetRemovableDrives())
        {
            RemovableDrives.Add(new RemovableDriveRowViewModel(drive));
        }

        // Try to keep the user's previous choice if that drive is still present; otherwise
        // default to the first one.
        SelectedRemovableDrive = RemovableDrives.FirstOrDefault(d => d.RootPath == previouslySelectedRoot)
                                 ?? RemovableDrives.FirstOrDefault();
    }

    private void RefreshOpticalDrives()
    {
        // Matched by RecorderUniqueId for the same reason. With no optical drives present, the
        // selection becomes null.
        string? previouslySelectedId = SelectedOpticalDrive?.RecorderUniqueId;

        OpticalDrives.Clear();
        foreach (var drive in _opticalDriveEnumerator.GetOpticalDrives())
        {
            OpticalDrives.Add(new OpticalDriveRowViewModel(drive));
        }

        SelectedOpticalDrive = OpticalDrives.FirstOrDefault(d => d.RecorderUniqueId == previouslySelectedId)
                               ?? OpticalDrives.FirstOrDefault();

        // IsBurnerAvailable is computed from the collection and never raises its own change
        // notification, so it is raised here after every rebuild.
        OnPropertyChanged(nameof(IsBurnerAvailable));
    }

    /// <summary>Re-reads the installed DICOM players and rebuilds
    /// <see cref="AvailableDicomPlayers"/> so newly installed or removed players are
    /// reflected in the dropdown even while the app is running. Defaults to preserving
    /// whichever entry is currently selected; the optional <paramref name="preferredName"/>
    /// overrides that during initial load when the user's saved default should win.</summary>
    public void RefreshDicomPlayers(string? preferredName = null)
    {
        // A non-null preferredName beats the current selection. With null, the current selection
        // is kept if that player still exists.
        string? target = preferredName ?? SelectedDicomPlayerName;

        AvailableDicomPlayers.Clear();
        // The sentinel always comes first, which guarantees the fallback below is always in the
        // list.
        AvailableDicomPlayers.Add(NoDicomPlayerOption);

        foreach (string playerName in _dicomPlayerService.ListPlayers())
        {
            AvailableDicomPlayers.Add(playerName);
        }

        // If the target is missing, for example a player removed while running, the selection
        // falls back to the sentinel. Outside the constructor that change is also saved.
        SelectedDicomPlayerName = AvailableDicomPlayers.FirstOrDefault(n => n == target)
                                  ?? NoDicomPlayerOption;
    }

    /// <summary>Persists the new default DICOM-player preference every time the user
    /// changes the selection.</summary>
    partial void OnSelectedDicomPlayerNameChanged(string? value)
    {
        if (_suppressDefaultPlayerPersist)
        {
            return;
        }

        // The sentinel is stored as null, so "None" is never saved as a player name.
        string? persisted = value == NoDicomPlayerOption ? null : value;
        // The save is not awaited, so the handler returns before the write completes.
        _ = _settingsService.SaveDefaultDicomPlayerNameAsync(persisted);
    }
}
