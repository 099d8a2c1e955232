using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain.Storage;

namespace OpenDicomBurn.Infrastructure.Media;

/// <summary>
/// Lists the removable drives (USB sticks, card readers) that are ready, with their volume labels.
/// </summary>
public sealed class RemovableDriveEnumerator : IRemovableDriveEnumerator
{
    public IReadOnlyList<RemovableDriveInfo> GetRemovableDrives() =>
        DriveInfo.GetDrives()
            .Where(drive => drive.DriveType == DriveType.Removable && drive.IsReady)
            .Select(drive => new RemovableDriveInfo(drive.RootDirectory.FullName, drive.VolumeLabel))
            .ToList();
}
