using OpenDicomBurn.Domain.Storage;

namespace OpenDicomBurn.Wpf.ViewModels;

/// <summary>Display row for a removable drive: its root path with the volume label, if any.</summary>
public sealed class RemovableDriveRowViewModel
{
    public RemovableDriveRowViewModel(RemovableDriveInfo drive)
    {
        RootPath = drive.RootPath;
        Label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? drive.RootPath : $"{drive.RootPath} ({drive.VolumeLabel})";
    }

    public string RootPath { get; }

    public string Label { get; }
}
