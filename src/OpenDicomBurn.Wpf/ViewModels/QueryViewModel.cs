/*
 * Runs DICOM study searches across the nodes kept by NodesViewModel and turns the checked results
 * into jobs on JobsViewModel. BuildCriteria takes a snapshot of the form fields. SearchAsync holds
 * back an empty query behind a confirmation flag, which ConfirmEmptyQueryAsync clears before it
 * reruns the query with confirmation set. Each study from a node that answered becomes a
 * StudyRowViewModel, and failed nodes are appended to StatusText. Selecting a row loads its series
 * in the background, and Retrieve and the export commands act on the checked rows.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OpenDicomBurn.Application;
using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Wpf.ViewModels;

/// <summary>
/// Backs the Query panel: criteria, the nodes and modalities to query, the results and the series
/// of the selected study, and the commands that hand checked studies to the Jobs panel.
/// </summary>
public sealed partial class QueryViewModel : ObservableObject
{
    /// <summary>
    /// Each code becomes one modality check box, shown in this order.
    /// </summary>
    private static readonly string[] ModalityCodes = ["CT", "MR", "CR", "DX", "US", "MG", "NM", "PT", "XA", "RF", "OT"];

    private readonly QueryService _queryService;
    private readonly NodesViewModel _nodes;
    private readonly JobsViewModel _jobs;
    private readonly MediaViewModel _media;
    private readonly string _dateFormat;

    public ObservableCollection<PacsNodeSelectionRowViewModel> NodeOptions { get; } = new();

    public ObservableCollection<ModalityOptionViewModel> Modalities { get; } = new();

    public ObservableCollection<StudyRowViewModel> Studies { get; } = new();

    public ObservableCollection<SeriesRecord> Series { get; } = new();

    [ObservableProperty]
    private string? _patientName;

    [ObservableProperty]
    private string? _patientId;

    [ObservableProperty]
    private string? _accessionNumber;

    [ObservableProperty]
    private DateTime? _studyDateFrom;

    [ObservableProperty]
    private DateTime? _studyDateTo;

    [ObservableProperty]
    private int? _maxResults;

    [ObservableProperty]
    private string? _isoOutputPath;

    [ObservableProperty]
    private bool _emptyQueryConfirmationVisible;

    [ObservableProperty]
    private StudyRowViewModel? _selectedStudy;

    [ObservableProperty]
    private string? _statusText;

    public QueryViewModel(QueryService queryService, NodesViewModel nodes, JobsViewModel jobs, MediaViewModel media, string dateFormat = "yyyy-MM-dd")
    {
        _queryService = queryService;
        _nodes = nodes;
        _jobs = jobs;
        _media = media;
        _dateFormat = dateFormat;
        foreach (string code in ModalityCodes)
        {
            Modalities.Add(new ModalityOptionViewModel(code));
        }

        // The handler ignores its event args and rebuilds the whole list. Calling it once with
        // Reset fills NodeOptions from the nodes that already exist.
        _nodes.Nodes.CollectionChanged += OnNodesChanged;
        OnNodesChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>Rebuilds the node check boxes; known nodes keep their check, new ones start checked.</summary>
    private void OnNodesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Example: the options were A unchecked and B checked, and the nodes are now A and C. A
        // stays unchecked, C starts checked, and B is dropped.
        var previous = NodeOptions.ToDictionary(option => option.Id, option => option.IsSelected);
        NodeOptions.Clear();
        foreach (var node in _nodes.Nodes)
        {
            NodeOptions.Add(new PacsNodeSelectionRowViewModel(node.Id, node.DisplayName, previous.GetValueOrDefault(node.Id, true)));
        }
    }

    /// <summary>
    /// Dates lose their time part when turned into DateOnly. If no modality is checked, Modalities
    /// is an empty list. A null MaxResults is passed through unchanged.
    /// </summary>
    private QueryCriteria BuildCriteria() => new()
    {
        PatientName = PatientName,
        PatientId = PatientId,
        AccessionNumber = AccessionNumber,
        StudyDateFrom = StudyDateFrom is { } from ? DateOnly.FromDateTime(from) : null,
        StudyDateTo = StudyDateTo is { } to ? DateOnly.FromDateTime(to) : null,
        Modalities = Modalities.Where(m => m.IsSelected).Select(m => m.Code).ToList(),
        MaxResults = MaxResults,
    };

    [RelayCommand]
    private async Task SearchAsync()
    {
        var criteria = BuildCriteria();
        // An empty query would list the whole archive, so it waits for the user to confirm.
        if (criteria.IsEmpty())
        {
            EmptyQueryConfirmationVisible = true;
            return;
        }

        // These criteria are known to be non-empty, so no confirmation is passed.
        await RunQueryAsync(criteria, confirmEmptyCriteria: false);
    }

    [RelayCommand]
    private async Task ConfirmEmptyQueryAsync()
    {
        EmptyQueryConfirmationVisible = false;
        // The criteria are built again here, so any edits made while the prompt was showing are
        // used.
        await RunQueryAsync(BuildCriteria(), confirmEmptyCriteria: true);
    }

    [RelayCommand]
    private void CancelEmptyQuery() => EmptyQueryConfirmationVisible = false;

    private async Task RunQueryAsync(QueryCriteria criteria, bool confirmEmptyCriteria)
    {
        // Each checked node is queried as it currently stands in the PACS nodes panel.
        var nodes = NodeOptions.Where(option => option.IsSelected)
            .Select(option => _nodes.Nodes.FirstOrDefault(node => node.Id == option.Id)?.ToDomain())
            .OfType<PacsNode>()
            .ToList();
        // The old rows stay on screen until the query returns.
        StatusText = "Searching...";
        var results = await _queryService.QueryAsync(nodes, criteria, confirmEmptyCriteria);

        Studies.Clear();
        Series.Clear();
        foreach (var result in results.Where(r => r.Success))
        {
            // First throws InvalidOperationException if a result names a node that was not in the
            // queried list.
            var node = nodes.First(n => n.Id == result.NodeId);
            foreach (var study in result.Studies)
            {
                Studies.Add(new StudyRowViewModel(study, node, _dateFormat));
            }
        }

        var failures = results.Where(r => !r.Success)
            .Select(r => $" {nodes.First(n => n.Id == r.NodeId).DisplayName} failed: {r.ErrorMessage}");
        // Example: three studies and one failure give "3 studies found. Main failed: timeout".
        // Each failure text begins with a space so it reads as a separate sentence.
        StatusText = $"{Studies.Count} {Pluralizer.Pluralize(Studies.Count, "study", "studies")} found." + string.Concat(failures);
    }

    partial void OnSelectedStudyChanged(StudyRowViewModel? value)
    {
        Series.Clear();
        if (value is not null)
        {
            // The task is not awaited. LoadSeriesAsync catches its own exceptions and reports them
            // in StatusText.
            _ = LoadSeriesAsync(value);
        }
    }

    private async Task LoadSeriesAsync(StudyRowViewModel study)
    {
        try
        {
            var series = await _queryService.QuerySeriesAsync(study.Node, study.Study.StudyInstanceUid);
            // A newer selection replaces this one's series.
            if (SelectedStudy != study)
            {
                return;
            }

            // Series was cleared when the selection changed, so only this study's records end up
            // in it.
            foreach (var record in series)
            {
                Series.Add(record);
            }
        }
        catch (Exception ex)
        {
            // The error replaces the search summary in StatusText.
            StatusText = $"Could not list the series: {ex.Message}";
        }
    }

    /// <summary>
    /// Uses the check boxes (IsSelected), not the highlighted SelectedStudy.
    /// </summary>
    private List<StudyRowViewModel> CheckedStudies() => Studies.Where(s => s.IsSelected).ToList();

    [RelayCommand]
    private void Retrieve()
    {
        var studies = CheckedStudies();
        if (studies.Count == 0)
        {
            StatusText = "Check at least one study first.";
            return;
        }

        // All the checked studies go into one call as a list of targets.
        _jobs.EnqueueRetrieve(studies.Select(s => s.ToTarget()).ToList());
        StatusText = $"Queued {studies.Count} {Pluralizer.Pluralize(studies.Count, "retrieve", "retrieves")}.";
    }

    [RelayCommand]
    private void ExportIso() => Export(MediaExportKind.Iso, IsoOutputPath, "Enter the path of the ISO image to write.");

    /// <summary>
    /// For USB the destination is the drive's root path. For a disc it is the recorder's unique id.
    /// </summary>
    [RelayCommand]
    private void ExportUsb() => Export(MediaExportKind.UsbCopy, _media.SelectedRemovableDrive?.RootPath, "No removable drive is selected.");

    [RelayCommand]
    private void ExportDisc() => Export(MediaExportKind.OpticalDisc, _media.SelectedOpticalDrive?.RecorderUniqueId, "No optical drive is selected.");

    /// <summary>One checked study takes the single-study chain, several take the batch chain.</summary>
    private void Export(MediaExportKind kind, string? destination, string missingDestinationText)
    {
        var studies = CheckedStudies();
        if (studies.Count == 0)
        {
            StatusText = "Check at least one study first.";
            return;
        }

        if (string.IsNullOrWhiteSpace(destination))
        {
            StatusText = missingDestinationText;
            return;
        }

        // Null when no player is chosen; it is passed on unchanged.
        string? player = _media.SelectedDicomPlayerFolderPath;
        if (studies.Count == 1)
        {
            var t = studies[0].ToTarget();
            switch (kind)
            {
                case MediaExportKind.Iso:
                    _jobs.EnqueueRetrieveAndBurnIso(t.Node, t.NodeName, t.StudyInstanceUid, destination, t.PatientId, t.PatientName, t.PatientBirthDate, player);
                    break;
                case MediaExportKind.UsbCopy:
                    _jobs.EnqueueRetrieveAndCopyToUsb(t.Node, t.NodeName, t.StudyInstanceUid, destination, t.PatientId, t.PatientName, t.PatientBirthDate, player);
                    break;
                // The default branch handles OpticalDisc.
                default:
                    _jobs.EnqueueRetrieveAndBurnToDisc(t.Node, t.NodeName, t.StudyInstanceUid, destination, t.PatientId, t.PatientName, t.PatientBirthDate, player);
                    break;
            }
        }
        else
        {
            var targets = studies.Select(s => s.ToTarget()).ToList();
            switch (kind)
            {
                case MediaExportKind.Iso:
                    _jobs.EnqueueRetrieveAndBurnIsoBatch(targets, destination, player);
                    break;
                case MediaExportKind.UsbCopy:
                    _jobs.EnqueueRetrieveAndCopyToUsbBatch(targets, destination, player);
                    break;
                default:
                    _jobs.EnqueueRetrieveAndBurnToDiscBatch(targets, destination, player);
                    break;
            }
        }

        StatusText = $"Queued {studies.Count} {Pluralizer.Pluralize(studies.Count, "study", "studies")} for export.";
    }
}
