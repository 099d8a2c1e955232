/*
 * Builds a display row from a detected optical drive by copying its recorder id and media flag and
 * composing a label.
 */
using OpenDicomBurn.Domain.Storage;

namespace OpenDicomBurn.Wpf.ViewModels;

/// <summary>Display row for a detected optical drive, with the writable-media status
/// woven into the label.</summary>
public sealed class OpticalDriveRowViewModel
{
    public string RecorderUniqueId { get; }

    public bool HasWritableMediaLoaded { get; }

    public string Label { get; }

    public OpticalDriveRowViewModel(OpticalDriveInfo drive)
    {
        RecorderUniqueId = drive.RecorderUniqueId;
        HasWritableMediaLoaded = drive.HasWritableMediaLoaded;

        var baseLabel = string.IsNullOrWhiteSpace(drive.VendorAndProduct)
            ? drive.DriveLetter
            : $"{drive.DriveLetter} ({drive.VendorAndProduct})";

        // For example, drive "E:" with blank vendor text and no writable media gives "E: - no
        // writable disc loaded".
        Label = drive.HasWritableMediaLoaded ? baseLabel : $"{baseLabel} - no writable disc loaded";
    }
}
