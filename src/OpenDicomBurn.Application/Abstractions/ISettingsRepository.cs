/*
 * Declares loading and saving the application's AppSettings as one whole object.
 */
using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Application.Abstractions;

public interface ISettingsRepository
{
    Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
}
