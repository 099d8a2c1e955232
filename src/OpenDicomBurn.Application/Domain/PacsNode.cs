namespace OpenDicomBurn.Domain;

/// <summary>
/// How a study is pulled from a PACS: C-MOVE to our own Store SCP, or C-GET on one association.
/// </summary>
public enum RetrieveMode
{
    CMove,
    CGet,
}

/// <summary>
/// Per-node TLS configuration; a null client certificate path means TLS without mutual
/// authentication.
/// </summary>
public sealed class TlsSettings
{
    public bool Enabled { get; init; }
    public bool VerifyServerCertificate { get; init; } = true;
    public string? ClientCertPath { get; init; }
    public string? ClientCertPassword { get; init; }
}

/// <summary>
/// One configured PACS archive: where it listens, the AE titles of both ends and how to retrieve.
/// </summary>
public sealed class PacsNode
{
    public Guid Id { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string Host { get; init; } = string.Empty;
    public int Port { get; init; }
    public string CalledAet { get; init; } = string.Empty;
    public string CallingAet { get; init; } = string.Empty;
    public RetrieveMode PreferredRetrieve { get; init; } = RetrieveMode.CMove;
    public TlsSettings Tls { get; init; } = new();
}
