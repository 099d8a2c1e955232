using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OpenDicomBurn.Application;
using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Wpf.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly SettingsService _settingsService;

    /// <summary>The settings as loaded; a save copies the fields onto it, so other fields keep their values.</summary>
    private AppSettings _loaded = new();

    /// <summary>The port the program's own Store SCP was started on.</summary>
    private int _loadedPort;

    [ObservableProperty]
    private string _localAeTitle = string.Empty;

    [ObservableProperty]
    private int _localStoragePort;

    [ObservableProperty]
    private string _libraryStorageRoot = string.Empty;

    [ObservableProperty]
    private string _dateFormat = string.Empty;

    [ObservableProperty]
    private string? _validationMessage;

    public IReadOnlyList<DateFormatOption> DateFormats { get; } = DateFormatOption.All;

    public SettingsViewModel(SettingsService settingsService) => _settingsService = settingsService;

    public async Task LoadAsync()
    {
        _loaded = await _settingsService.LoadAsync();
        _loadedPort = _loaded.LocalStoragePort;
        LocalAeTitle = _loaded.LocalAeTitle;
        LocalStoragePort = _loaded.LocalStoragePort;
        LibraryStorageRoot = _loaded.LibraryStorageRoot;
        DateFormat = _loaded.DateFormat;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The program's own Store SCP holds the loaded port, so only a changed port is probed.
        bool samePort = LocalStoragePort == _loadedPort;
        _loaded.LocalAeTitle = LocalAeTitle;
        _loaded.LocalStoragePort = LocalStoragePort;
        _loaded.LibraryStorageRoot = LibraryStorageRoot;
        _loaded.DateFormat = DateFormat;
        var result = await _settingsService.SaveAsync(_loaded, skipPortBindCheck: samePort);
        ValidationMessage = result.IsValid
            ? "Settings saved. The changes apply the next time the program starts."
            : string.Join(Environment.NewLine, result.Errors);
    }
}
