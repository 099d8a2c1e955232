// Stand-in for the fo-dicom package (not served by any reachable registry): TLS for DICOM
// associations (PS3.15 B.1) through SslStream.
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace FellowOakDicom.Network.Tls;

public interface ITlsInitiator
{
    Task<Stream> InitiateTlsAsync(Stream stream, string remoteHost, CancellationToken cancellationToken);
}

public sealed class DefaultTlsInitiator : ITlsInitiator
{
    /// <summary>Accept a server certificate whatever its policy errors.</summary>
    public bool IgnoreSslPolicyErrors { get; set; }

    /// <summary>Client certificates offered to the server.</summary>
    public X509CertificateCollection Certificates { get; set; } = new();

    public async Task<Stream> InitiateTlsAsync(Stream stream, string remoteHost, CancellationToken cancellationToken)
    {
        var ssl = new SslStream(stream, leaveInnerStreamOpen: false, (_, _, _, errors) => errors == SslPolicyErrors.None || IgnoreSslPolicyErrors);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = remoteHost,
            ClientCertificates = Certificates,
        }, cancellationToken).ConfigureAwait(false);
        return ssl;
    }
}
