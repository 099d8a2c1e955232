using System.Security.Cryptography;
using System.Text;

namespace OpenDicomBurn.Domain.Storage;

/// <summary>Turns values from the network into safe single path segments.</summary>
public static class PathSanitizer
{
    /// <summary>
    /// Keeps letters, digits, '.', '-' and '_', turns every other character into '_', and cuts the
    /// result to maxLength. An empty result, or one of dots only, becomes "_".
    /// </summary>
    public static string SanitizeSegment(string? value, int maxLength)
    {
        var builder = new StringBuilder();
        foreach (char c in value ?? string.Empty)
        {
            builder.Append(char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' ? c : '_');
        }

        string segment = builder.ToString(0, Math.Min(builder.Length, maxLength)).TrimEnd('.');
        return segment.Length == 0 ? "_" : segment;
    }

    /// <summary>The first length hex digits (uppercase) of the SHA-256 of the value's UTF-8 bytes.</summary>
    public static string ShortHash(string value, int length) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..length];
}

/// <summary>
/// The library layout: root/patient/study/series/instance.dcm. The study folder ends with "_" and
/// the first 8 hash digits of the study UID, which is how a study's files are found again.
/// </summary>
public static class LibraryPathBuilder
{
    public static string BuildInstancePath(
        string libraryStorageRoot,
        string patientId,
        string patientName,
        string studyInstanceUid,
        DateOnly? studyDate,
        string? seriesNumber,
        string modality,
        string sopInstanceUid)
    {
        string patientFolder = PathSanitizer.SanitizeSegment($"{patientId}_{patientName}", 64);
        string studyFolder = (studyDate?.ToString("yyyyMMdd") ?? "nodate") + "_" + PathSanitizer.ShortHash(studyInstanceUid, 8);
        string seriesFolder = PathSanitizer.SanitizeSegment($"{modality}_{seriesNumber ?? "0"}", 32);
        string fileName = PathSanitizer.SanitizeSegment(sopInstanceUid, 100) + ".dcm";
        return Path.Combine(libraryStorageRoot, patientFolder, studyFolder, seriesFolder, fileName);
    }
}

/// <summary>Where one instance goes on a medium, as DICOM file-ID components.</summary>
public sealed record MediaFileLocation(string[] PathSegments);

/// <summary>
/// Gives each distinct patient, study, series and instance a file-ID component of at most 8
/// characters from A–Z, 0–9 and '_', under a DICOM folder. The same keys always get the same ids.
/// </summary>
public sealed class MediaLayoutBuilder
{
    private readonly Dictionary<string, string> _ids = new();
    private readonly Dictionary<string, int> _childCounts = new();

    public MediaFileLocation Locate(string patientId, string studyInstanceUid, string seriesInstanceUid, string sopInstanceUid)
    {
        string patientKey = patientId;
        string studyKey = patientKey + "|" + studyInstanceUid;
        string seriesKey = studyKey + "|" + seriesInstanceUid;
        string instanceKey = seriesKey + "|" + sopInstanceUid;
        return new MediaFileLocation(
        [
            "DICOM",
            IdFor("P", string.Empty, patientKey),
            IdFor("S", patientKey, studyKey),
            IdFor("E", studyKey, seriesKey),
            IdFor("I", seriesKey, instanceKey),
        ]);
    }

    private string IdFor(string prefix, string parentKey, string key)
    {
        if (!_ids.TryGetValue(key, out string? id))
        {
            int next = _childCounts.GetValueOrDefault(parentKey) + 1;
            _childCounts[parentKey] = next;
            id = prefix + next.ToString("D7");
            _ids[key] = id;
        }

        return id;
    }
}

public static class FreeSpaceChecker
{
    /// <summary>
    /// True when the drive holding the path, or its nearest existing parent, has less free space
    /// than the threshold.
    /// </summary>
    public static bool IsBelowWarningThreshold(string path, long thresholdBytes)
    {
        string? existing = Path.GetFullPath(path);
        while (existing is not null && !Directory.Exists(existing))
        {
            existing = Path.GetDirectoryName(existing);
        }

        return new DriveInfo(existing ?? Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace < thresholdBytes;
    }
}

public sealed record LibraryPatientNode(string PatientId, string PatientName, string DirectoryPath, IReadOnlyList<LibraryStudyNode> Studies);

public sealed record LibraryStudyNode(string StudyInstanceUid, DateOnly? StudyDate, string DirectoryPath, IReadOnlyList<LibrarySeriesNode> Series);

public sealed record LibrarySeriesNode(string SeriesNumber, string Modality, int InstanceCount, string DirectoryPath);

public sealed record OpticalDriveInfo(string RecorderUniqueId, string DriveLetter, string? VendorAndProduct, bool HasWritableMediaLoaded);

public sealed record RemovableDriveInfo(string RootPath, string VolumeLabel);
