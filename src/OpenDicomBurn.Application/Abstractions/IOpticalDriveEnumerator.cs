/*
 * Declares a synchronous listing of optical drives as OpticalDriveInfo records.
 */
using OpenDicomBurn.Domain.Storage;

namespace OpenDicomBurn.Application.Abstractions;

public interface IOpticalDriveEnumerator
{
    IReadOnlyList<OpticalDriveInfo> GetOpticalDrives();
}
