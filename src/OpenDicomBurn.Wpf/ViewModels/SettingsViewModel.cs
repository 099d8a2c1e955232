using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OpenDicomBurn.Application;
using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Wpf.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly SettingsService _settingsService;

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
        var loaded = await _settingsService.LoadAsync();
        _loadedPort = loaded.LocalStoragePort;
        LocalAeTitle = loaded.LocalAeTitle;
        LocalStoragePort = loaded.LocalStoragePort;
        LibraryStorageRoot = loaded.LibraryStorageRoot;
        DateFormat = loaded.DateFormat;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The program's own Store SCP holds the loaded port, so only a changed port is probed.
        bool samePort = LocalStoragePort == _loadedPort;
        // The current settings are read again, so fields saved since startup, such as the default
        // player or a skipped update, keep their values.
        var settings = await _settingsService.LoadAsync();
        settings.LocalAeTitle = LocalAeTitle;
        settings.LocalStoragePort = LocalStoragePort;
        settings.LibraryStorageRoot = LibraryStorageRoot;
        settings.DateFormat = DateFormat;
        var result = await _settingsService.SaveAsync(settings, skipPortBindCheck: samePort);
        ValidationMessage = result.IsValid
            ? "Settings saved. The changes apply the next time the program starts."
            : string.Join(Environment.NewLine, result.Errors);
    }
}
