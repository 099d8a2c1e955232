using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OpenDicomBurn.Application;

namespace OpenDicomBurn.Wpf.ViewModels;

/// <summary>Backs the DICOM players panel: the installed players, adding one from a folder, deleting one.</summary>
public sealed partial class DicomPlayersViewModel : ObservableObject
{
    private readonly DicomPlayerService _dicomPlayerService;

    /// <summary>Every reload raises CollectionChanged, which keeps the Media panel's list in step.</summary>
    public ObservableCollection<string> Players { get; } = new();

    [ObservableProperty]
    private string? _selectedPlayer;

    [ObservableProperty]
    private string? _newPlayerName;

    [ObservableProperty]
    private string? _sourceFolderPath;

    [ObservableProperty]
    private string? _validationMessage;

    public DicomPlayersViewModel(DicomPlayerService dicomPlayerService)
    {
        _dicomPlayerService = dicomPlayerService;
        ReloadPlayers();
    }

    private void ReloadPlayers()
    {
        Players.Clear();
        foreach (string player in _dicomPlayerService.ListPlayers())
        {
            Players.Add(player);
        }
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        var result = await _dicomPlayerService.CreatePlayerAsync(NewPlayerName ?? string.Empty, SourceFolderPath ?? string.Empty);
        if (!result.IsValid)
        {
            ValidationMessage = string.Join(Environment.NewLine, result.Errors);
            return;
        }

        ValidationMessage = null;
        NewPlayerName = null;
        SourceFolderPath = null;
        ReloadPlayers();
    }

    [RelayCommand]
    private void Delete()
    {
        if (SelectedPlayer is null)
        {
            return;
        }

        try
        {
            _dicomPlayerService.DeletePlayer(SelectedPlayer);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // A locked or read-only file stops the delete partway; the list shows what remains.
            ValidationMessage = $"Delete failed: {ex.Message}";
        }

        SelectedPlayer = null;
        ReloadPlayers();
    }
}
