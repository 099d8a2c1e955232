/*
 * Checks a job before upload and collects every failing rule instead of stopping at the first, so
 * a missing source reporting zero bytes yields two errors.
 */
using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Application;

public sealed class UploadValidator : IUploadValidator
{
    public ValidationResult Validate(TransferJob job, bool allowLargeFile)
    {
        var errors = new List<string>();

        if (!job.SourceExists)
        {
            errors.Add("Source path does not exist.");
        }

        if (job.TotalBytes <= 0)
        {
            errors.Add("File is empty.");
        }

        // The size cap applies only when large files are not allowed, and a file exactly at the
        // maximum passes because the test is strictly greater.
        if (!allowLargeFile && job.TotalBytes > job.MaxStandardUploadSizeBytes)
        {
            errors.Add($"File exceeds {job.MaxStandardUploadSizeMegabytes} MB.");
        }

        return errors.Count == 0
            ? ValidationResult.Success
            : ValidationResult.Fail(errors.ToArray());
    }
}
