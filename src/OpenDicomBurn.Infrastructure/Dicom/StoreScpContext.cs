namespace OpenDicomBurn.Infrastructure.Dicom;

/// <summary>Context for receiving instances: the staging directory and an optional callback per received instance.</summary>
public sealed record StoreScpContext(
    string StagingDirectory,
    Action<string>? OnInstanceReceived)
{
}
