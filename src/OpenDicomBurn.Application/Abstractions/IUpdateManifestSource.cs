/*
 * Declares fetching an UpdateManifest, with an optional cancellation token.
 */
using OpenDicomBurn.Domain.Updates;

namespace OpenDicomBurn.Application.Abstractions;

public interface IUpdateManifestSource
{
    Task<UpdateManifest> FetchAsync(CancellationToken cancellationToken = default);
}
