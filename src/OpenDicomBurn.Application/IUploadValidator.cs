/*
 * Declares the pre-upload check of a job, with a large-file allowance.
 */
using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Application;

public interface IUploadValidator
{
    ValidationResult Validate(TransferJob job, bool allowLargeFile);
}
