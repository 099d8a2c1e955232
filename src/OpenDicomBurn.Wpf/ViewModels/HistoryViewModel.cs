/*
 * Keeps job history rows and shows those matching the filter text. RefreshAsync reloads every
 * record into the _all cache and reapplies the filter; editing FilterText refilters that cache
 * without reloading, so Records stays empty until the first refresh.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OpenDicomBurn.Application;

namespace OpenDicomBurn.Wpf.ViewModels;

public sealed partial class HistoryViewModel : ObservableObject
{
    private readonly JobHistoryService _jobHistoryService;
    private readonly string _dateFormat;
    private readonly List<JobHistoryRowViewModel> _all = [];

    [ObservableProperty]
    private string _filterText;

    public ObservableCollection<JobHistoryRowViewModel> Records { get; } = [];

    public HistoryViewModel(JobHistoryService jobHistoryService, string dateFormat = "yyyy-MM-dd")
    {
        _jobHistoryService = jobHistoryService;
        _dateFormat = dateFormat;
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        var records = await _jobHistoryService.GetAllAsync();
        _all.Clear();
        _all.AddRange(records.Select(r => new JobHistoryRowViewModel(r, _dateFormat)));
        ApplyFilter();
    }

    partial void OnFilterTextChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        Records.Clear();
        // A null FilterText counts as empty text; whether a row is shown is decided by its own
        // Matches method.
        foreach (var row in _all.Where(r => r.Matches(FilterText ?? string.Empty)))
            Records.Add(row);
    }
}
