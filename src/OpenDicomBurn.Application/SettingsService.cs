using OpenDicomBurn.Application.Abstractions;
using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Application;

/// <summary>
/// Loads and persists <see cref="AppSettings"/> and validates them before save,
/// covering defaults, persistence, and invalid-value rejection.
/// </summary>
public sealed class SettingsService
{
    private readonly ISettingsRepository _repository;
    private readonly Func<int, bool> _canBindPort;

    public SettingsService(ISettingsRepository repository, Func<int, bool> canBindPort)
    {
        _repository = repository;
        _canBindPort = canBindPort;
    }

    public Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default) =>
        _repository.LoadAsync(cancellationToken);

    /// <summary>
    /// Validates <paramref name="settings"/> without persisting it: non-empty LocalAE, a port in
    /// 1–65535 that the host can actually bind, a non-empty library storage root, and a
    /// supported date format.
    /// </summary>
    /// <param name="skipPortBindCheck">
    /// When <c>true</c>, skips the "port already in use" bind check, validating only structural
    /// correctness. Used when our own listener has already been restarted on the new port, where a
    /// strict bind check would always report the port as in use because that listener holds it.
    /// </param>
    public ValidationResult Validate(AppSettings settings, bool skipPortBindCheck = false)
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(settings.LocalAeTitle))
        {
            errors.Add("Local AE title is required.");
        }

        // The bind probe runs only for ports that are in range, so an out-of-range port produces
        // one error instead of two.
        if (settings.LocalStoragePort is < 1 or > 65535)
        {
            errors.Add("Local storage port must be between 1 and 65535.");
        }
        else if (!skipPortBindCheck && !_canBindPort(settings.LocalStoragePort))
        {
            errors.Add($"Port {settings.LocalStoragePort} is already in use or cannot be bound.");
        }

        if (string.IsNullOrWhiteSpace(settings.LibraryStorageRoot))
        {
            errors.Add("Library storage root is required.");
        }

        // DateFormat must be one of the supported options.
        if (!DateFormatOptions.All.Contains(settings.DateFormat))
        {
            errors.Add(
                $"Date format must be one of: {string.Join(", ", DateFormatOptions.All)}.");
        }

        // All errors are collected and returned together instead of stopping at the first one, so
        // the user sees every problem at once.
        return errors.Count == 0 ? ValidationResult.Success : ValidationResult.Fail(errors.ToArray());
    }

    /// <summary>
    /// Validates <paramref name="settings"/> and, only when valid, persists it, returning the
    /// validation result either way. Validation failures leave persisted settings unchanged —
    /// nothing is written.
    /// </summary>
    /// <param name="skipPortBindCheck">
    /// When <c>true</c>, defers the port-bind check to <see cref="Validate"/>'s documented
    /// structure-only mode; see that method's remarks. Defaults to <c>false</c> (the strict check
    /// still applies).
    /// </param>
    public async Task<ValidationResult> SaveAsync(
        AppSettings settings,
        bool skipPortBindCheck = false,
        CancellationToken cancellationToken = default)
    {
        var validation = Validate(settings, skipPortBindCheck);
        if (!validation.IsValid)
        {
            return validation;
        }

        // Only a settings record that passed validation is written; a failed validation returns
        // before the repository is called.
        await _repository.SaveAsync(settings, cancellationToken).ConfigureAwait(false);
        return ValidationResult.Success;
    }

    /// <summary>
    /// Updates only <see cref="AppSettings.DefaultDicomPlayerName"/>, preserving every other
    /// persisted field. Unlike <see cref="SaveAsync"/>, this deliberately bypasses full-settings
    /// validation: "remember this as default" is an incremental persistence action that knows
    /// nothing about the other fields (including a library storage root that may not be configured
    /// yet), so requiring a fully-valid settings record here would make the feature unusable during
    /// first-run setup. Loads the current settings first precisely so the other fields round-trip
    /// unchanged rather than being reset to defaults.
    /// </summary>
    public async Task SaveDefaultDicomPlayerNameAsync(
        string defaultDicomPlayerName,
        CancellationToken cancellationToken = default)
    {
        // This is a read-modify-write with no locking. Two concurrent single-field saves can each
        // overwrite the field the other one set.
        var settings = await _repository.LoadAsync(cancellationToken).ConfigureAwait(false);
        settings.DefaultDicomPlayerName = defaultDicomPlayerName;
        await _repository.SaveAsync(settings, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Updates only <see cref="AppSettings.SkippedUpdateVersion"/>, preserving every other
    /// persisted field — same rationale as <see cref="SaveDefaultDicomPlayerNameAsync"/>: this is
    /// an incremental "remember a skipped update" action, so it must not force a full-settings
    /// validation round-trip (which would otherwise require a library storage root to already be
    /// configured).
    /// </summary>
    public async Task SaveSkippedUpdateVersionAsync(
        string skippedUpdateVersion,
        CancellationToken cancellationToken = default)
    {
        var settings = await _repository.LoadAsync(cancellationToken).ConfigureAwait(false);
        settings.SkippedUpdateVersion = skippedUpdateVersion;
        await _repository.SaveAsync(settings, cancellationToken).ConfigureAwait(false);
    }
}
