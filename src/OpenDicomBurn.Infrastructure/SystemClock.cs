using OpenDicomBurn.Application.Abstractions;

namespace OpenDicomBurn.Infrastructure;

/// <summary>The system clock, in UTC.</summary>
public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
