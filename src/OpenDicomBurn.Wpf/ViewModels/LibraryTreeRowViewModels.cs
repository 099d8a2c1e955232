using OpenDicomBurn.Domain.Storage;
using System.Linq;

namespace OpenDicomBurn.Wpf.ViewModels;

/// <summary>Top level of the library tree: one patient folder and its studies.</summary>
public sealed class LibraryPatientRowViewModel
{
    /// <summary>The on-disk folder this row represents.</summary>
    public string DirectoryPath { get; }

    /// <summary>The one line of text rendered in the tree node for this row.</summary>
    public string Label { get; }

    public IReadOnlyList<LibraryStudyRowViewModel> Studies { get; }

    public LibraryPatientRowViewModel(LibraryPatientNode patient)
    {
        DirectoryPath = patient.DirectoryPath;
        // A null name or ID is interpolated as empty text inside the label.
        Label = $"{patient.PatientName} ({patient.PatientId})";
        // ToList builds the child rows once, so later changes to patient.Studies do not reach this
        // row.
        Studies = patient.Studies.Select(s => new LibraryStudyRowViewModel(s)).ToList();
    }
}

/// <summary>Second level of the library tree: one study folder and its series.</summary>
public sealed class LibraryStudyRowViewModel
{
    public string StudyInstanceUid { get; }

    /// <summary>The on-disk folder this row represents.</summary>
    public string DirectoryPath { get; }

    /// <summary>The one line of text rendered in the tree node for this row.</summary>
    public string Label { get; }

    public IReadOnlyList<LibrarySeriesRowViewModel> Series { get; }

    public LibraryStudyRowViewModel(LibraryStudyNode study)
    {
        StudyInstanceUid = study.StudyInstanceUid;
        DirectoryPath = study.DirectoryPath;
        // The study date always uses the fixed yyyy-MM-dd format, whatever date format the jobs
        // views use. A missing date shows "(no date)".
        Label = $"Study {study.StudyDate?.ToString("yyyy-MM-dd") ?? "(no date)"} - {study.Series.Count} series";
        Series = study.Series.Select(s => new LibrarySeriesRowViewModel(s)).ToList();
    }
}

/// <summary>Leaf level of the library tree: one series folder.</summary>
public sealed class LibrarySeriesRowViewModel
{
    /// <summary>The on-disk folder this row represents.</summary>
    public string DirectoryPath { get; }

    /// <summary>The one line of text rendered in the tree node for this row.</summary>
    public string Label { get; }

    public LibrarySeriesRowViewModel(LibrarySeriesNode series)
    {
        DirectoryPath = series.DirectoryPath;
        // The fixed "instance(s)" wording is used here instead of Pluralizer, e.g. "- 40
        // instance(s)".
        Label = $"Series {series.SeriesNumber} ({series.Modality}) - {series.InstanceCount} instance(s)";
    }
}
