/*
 * Lists the library's patients, as scanned from a storage root, and runs a two-step delete. Delete
 * or ClearAll first stages a folder and a label and shows a confirmation. ConfirmDeleteAsync then
 * removes that folder recursively and rescans, while CancelDelete just drops the staged folder.
 * The staged path in _pendingDeletePath is the state these steps share.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain.Storage;

namespace OpenDicomBurn.Wpf.ViewModels;

public sealed partial class LibraryViewModel : ObservableObject
{
    private readonly ILibraryTreeScanner _treeScanner;
    private readonly string _libraryStorageRoot;

    public ObservableCollection<LibraryPatientRowViewModel> Patients { get; } = new();

    [ObservableProperty]
    private object? _selected;

    [ObservableProperty]
    private bool _deleteConfirmationVisible;

    [ObservableProperty]
    private string? _pendingDeleteLabel;

    [ObservableProperty]
    private string? _statusText;

    /// <summary>
    /// This holds the folder staged by Delete or ClearAll. Only ConfirmDeleteAsync or CancelDelete
    /// set it back to null; RefreshAsync leaves it as it is.
    /// </summary>
    private string? _pendingDeletePath;

    public LibraryViewModel(ILibraryTreeScanner treeScanner, string libraryStorageRoot)
    {
        _treeScanner = treeScanner;
        _libraryStorageRoot = libraryStorageRoot;
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // A refresh hides any open confirmation, but the staged path stays until it is confirmed
        // or cancelled.
        DeleteConfirmationVisible = false;
        IReadOnlyList<LibraryPatientNode> roots = await _treeScanner.ScanAsync(
            _libraryStorageRoot, CancellationToken.None);

        // The rows are cleared only after the scan returns, so a scan that throws leaves the old
        // rows in place.
        Patients.Clear();
        foreach (LibraryPatientNode patient in roots)
        {
            Patients.Add(new LibraryPatientRowViewModel(patient));
        }

        // For example, three scanned patients give "3 patient(s) in the library.".
        StatusText = $"{Patients.Count} patient(s) in the library.";
    }

    [RelayCommand]
    private void Delete()
    {
        (string? path, string? label) = Selected switch
        {
            LibraryPatientRowViewModel patient => (patient.DirectoryPath, patient.Label),
            LibraryStudyRowViewModel study => (study.DirectoryPath, study.Label),
            LibrarySeriesRowViewModel series => (series.DirectoryPath, series.Label),
            _ => (null, null),
        };

        // Any other selection, null included, leaves the pending state as it was and shows no
        // confirmation.
        if (path is null)
        {
            return;
        }

        _pendingDeletePath = path;
        PendingDeleteLabel = label;
        DeleteConfirmationVisible = true;
    }

    [RelayCommand]
    private void ClearAll()
    {
        // The storage root itself is staged, so confirming deletes that whole folder recursively.
        _pendingDeletePath = _libraryStorageRoot;
        PendingDeleteLabel = "the entire library";
        DeleteConfirmationVisible = true;
    }

    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        // A path that is already gone is skipped without an error. The pending state is still
        // reset and the list refreshed, also when a locked or read-only file stops the delete
        // partway; the status then says why.
        string? failure = null;
        // A null path, as after a cancel, also skips the delete but still resets the state and
        // refreshes.
        if (_pendingDeletePath is not null && System.IO.Directory.Exists(_pendingDeletePath))
        {
            try
            {
                System.IO.Directory.Delete(_pendingDeletePath, recursive: true);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors are caught. Any other exception leaves this method
                // before the pending state is reset.
                failure = ex.Message;
            }
        }

        _pendingDeletePath = null;
        PendingDeleteLabel = null;
        DeleteConfirmationVisible = false;

        // The failure text is set after the refresh, because RefreshAsync overwrites StatusText
        // with the patient count.
        await RefreshAsync();
        if (failure is not null)
        {
            StatusText = $"Delete failed: {failure}";
        }
    }

    [RelayCommand]
    private void CancelDelete()
    {
        // Cancel resets the same three fields as a confirm, but deletes nothing and does not
        // rescan.
        _pendingDeletePath = null;
        PendingDeleteLabel = null;
        DeleteConfirmationVisible = false;
    }
}
