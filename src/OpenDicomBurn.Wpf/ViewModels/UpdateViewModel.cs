/*
 * Shows an update offer. CheckAsync reads the skipped version from settings, asks UpdateService
 * whether a newer manifest applies, and keeps that manifest for InstallAsync. SkipAsync saves the
 * offered version as skipped and hides the bar. NotifyCanExecuteChangedFor on IsMandatory keeps
 * the Skip command disabled while the update is mandatory.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OpenDicomBurn.Application;
using OpenDicomBurn.Domain.Updates;

namespace OpenDicomBurn.Wpf.ViewModels;

/// <summary>Backs the update bar: shown while a newer version is offered; install it or skip it.</summary>
public sealed partial class UpdateViewModel : ObservableObject
{
    private readonly UpdateService _updateService;
    private readonly SettingsService _settingsService;
    private readonly Version _appVersion;
    /// <summary>
    /// The manifest from the last successful check. It is null until a check returns one, and
    /// InstallAsync does nothing while it is null.
    /// </summary>
    private UpdateManifest? _manifest;

    [ObservableProperty]
    private bool _isUpdateAvailable;

    [ObservableProperty]
    private string? _availableVersion;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SkipCommand))]
    private bool _isMandatory;

    [ObservableProperty]
    private string? _statusText;

    public UpdateViewModel(UpdateService updateService, SettingsService settingsService, Version appVersion)
    {
        _updateService = updateService;
        _settingsService = settingsService;
        _appVersion = appVersion;
    }

    /// <summary>Checks the manifest against the running and the skipped version; a failing check leaves the bar hidden.</summary>
    public async Task CheckAsync()
    {
        try
        {
            var settings = await _settingsService.LoadAsync();
            var result = await _updateService.CheckForUpdateAsync(_appVersion, settings.SkippedUpdateVersion);
            _manifest = result.Manifest;
            AvailableVersion = result.Manifest?.Version;
            IsMandatory = result.IsMandatory;
            IsUpdateAvailable = result.IsUpdateAvailable;
        }
        catch (Exception)
        {
            // Only the visibility flag is reset. The manifest, version and mandatory flag from an
            // earlier check keep their values.
            IsUpdateAvailable = false;
        }
    }

    [RelayCommand]
    private async Task InstallAsync()
    {
        if (_manifest is null)
        {
            return;
        }

        StatusText = "Downloading the update...";
        var result = await _updateService.DownloadAndInstallAsync(_manifest);
        // Success clears the status text. A failure shows the service's error message.
        StatusText = result.Success ? null : result.ErrorMessage;
    }

    [RelayCommand(CanExecute = nameof(CanSkip))]
    private async Task SkipAsync()
    {
        // A null version is saved as an empty string.
        await _settingsService.SaveSkippedUpdateVersionAsync(AvailableVersion ?? string.Empty);
        IsUpdateAvailable = false;
    }

    private bool CanSkip() => !IsMandatory;
}
