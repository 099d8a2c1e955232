/*
 * Declares a synchronous listing of removable drives as RemovableDriveInfo records.
 */
using OpenDicomBurn.Domain.Storage;

namespace OpenDicomBurn.Application.Abstractions;

public interface IRemovableDriveEnumerator
{
    IReadOnlyList<RemovableDriveInfo> GetRemovableDrives();
}
