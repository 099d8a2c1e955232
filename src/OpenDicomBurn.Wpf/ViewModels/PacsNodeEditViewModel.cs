using CommunityToolkit.Mvvm.ComponentModel;
using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Wpf.ViewModels;

public sealed partial class PacsNodeEditViewModel : ObservableObject
{
    [ObservableProperty] private string _displayName;
    [ObservableProperty] private string _host;
    [ObservableProperty] private int _port;
    [ObservableProperty] private string _calledAet;
    [ObservableProperty] private string _callingAet;
    [ObservableProperty] private RetrieveMode _preferredRetrieve;
    [ObservableProperty] private bool _tlsEnabled;
    [ObservableProperty] private string? _clientCertPath;
    /// <summary>
    /// Starts null even when a password is stored, so the existing secret is never put into the
    /// bound field.
    /// </summary>
    [ObservableProperty] private string? _clientCertPasswordInput;
    [ObservableProperty] private string? _statusText;
    // VerifyServerCertificate is not edited here; it is preserved so that editing cert fields
    // for a node doesn't silently reset it.
    private readonly bool _originalVerifyServerCertificate;
    private readonly string? _originalClientCertPassword;

    /// <summary>
    /// Fixed at construction, so save, delete and test always target the node this row was built
    /// from.
    /// </summary>
    public Guid Id { get; }

    public PacsNodeEditViewModel(PacsNode node)
    {
        Id = node.Id;
        _displayName = node.DisplayName;
        _host = node.Host;
        _port = node.Port;
        _calledAet = node.CalledAet;
        _callingAet = node.CallingAet;
        _preferredRetrieve = node.PreferredRetrieve;
        _tlsEnabled = node.Tls.Enabled;
        _clientCertPath = node.Tls.ClientCertPath;
        _originalVerifyServerCertificate = node.Tls.VerifyServerCertificate;
        _originalClientCertPassword = node.Tls.ClientCertPassword;
    }

    /// <summary>
    /// Sets port 104, an empty host and called AE title, and the calling AE title OPENDICOMBURN;
    /// TLS and retrieve mode are left as PacsNode initializes them.
    /// </summary>
    public static PacsNodeEditViewModel CreateNew() => new(new PacsNode
    {
        Id = Guid.NewGuid(),
        DisplayName = "New PACS Node",
        Host = string.Empty,
        Port = 104,
        CalledAet = string.Empty,
        CallingAet = "OPENDICOMBURN",
    });

    /// <summary>
    /// Each call builds a fresh PacsNode. A whitespace-only certificate path becomes null, but a
    /// whitespace-only password still replaces the stored one, because only null or empty input
    /// keeps it.
    /// </summary>
    public PacsNode ToDomain() => new()
    {
        Id = Id,
        DisplayName = DisplayName,
        Host = Host,
        Port = Port,
        CalledAet = CalledAet,
        CallingAet = CallingAet,
        PreferredRetrieve = PreferredRetrieve,
        Tls = new TlsSettings
        {
            Enabled = TlsEnabled,
            VerifyServerCertificate = _originalVerifyServerCertificate,
            ClientCertPath = string.IsNullOrWhiteSpace(ClientCertPath) ? null : ClientCertPath,
            // Blank typed password = keep existing stored secret rather than clearing it.
            ClientCertPassword = string.IsNullOrEmpty(ClientCertPasswordInput)
                ? _originalClientCertPassword
                : ClientCertPasswordInput,
        },
    };
}
