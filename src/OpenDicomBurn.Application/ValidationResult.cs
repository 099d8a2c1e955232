/*
 * Carries a validation outcome: a flag plus error messages, which are empty on success.
 */
using System.Collections.Generic;

namespace OpenDicomBurn.Application;

public sealed record ValidationResult(
    bool IsValid,
    IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Every successful validation returns this one shared instance.
    /// </summary>
    public static ValidationResult Success { get; } =
        new(true, System.Array.Empty<string>());

    public static ValidationResult Fail(params string[] errors)
        => new(false, errors);
}
