/*
 * Abstracts reading the current time as a UTC DateTimeOffset.
 */
namespace OpenDicomBurn.Application.Abstractions;

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
