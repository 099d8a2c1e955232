namespace OpenDicomBurn.Domain;

/// <summary>The outcome of a C-ECHO connection test.</summary>
public sealed record EchoResult(bool Success, TimeSpan Latency, string? ErrorMessage)
{
    public static EchoResult Ok(TimeSpan latency) => new(true, latency, null);

    public static EchoResult Failed(TimeSpan latency, string errorMessage) => new(false, latency, errorMessage);
}

/// <summary>One node's share of a query: its studies, or the reason it failed.</summary>
public sealed record NodeQueryResult(Guid NodeId, bool Success, IReadOnlyList<StudyRecord> Studies, string? ErrorMessage)
{
    public static NodeQueryResult Ok(Guid nodeId, IReadOnlyList<StudyRecord> studies) => new(nodeId, true, studies, null);

    public static NodeQueryResult Failed(Guid nodeId, string errorMessage) => new(nodeId, false, [], errorMessage);
}
