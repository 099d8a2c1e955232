using System.Security.Cryptography.X509Certificates;
using FellowOakDicom.Network.Client;
using FellowOakDicom.Network.Tls;
using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Infrastructure.Dicom;

/// <summary>
/// Creates an <see cref="IDicomClient"/> honoring the per-node TLS config.
/// When TLS is enabled, the connection uses the node's server-cert verification policy
/// and an optional mTLS client cert.
/// </summary>
public static class TlsDicomClientFactory
{
    public static IDicomClient Create(PacsNode node)
    {
        if (!node.Tls.Enabled)
        {
            return DicomClientFactory.Create(node.Host, node.Port, useTls: false, node.CallingAet, node.CalledAet);
        }

        // When server verification is off, certificate policy errors are ignored and any server
        // certificate is accepted.
        var tls = new DefaultTlsInitiator
        {
            IgnoreSslPolicyErrors = !node.Tls.VerifyServerCertificate
        };

        // No client certificate path means TLS without mutual authentication.
        if (!string.IsNullOrEmpty(node.Tls.ClientCertPath))
        {
            // An empty or null password loads the certificate as unprotected.
            var clientCert = string.IsNullOrEmpty(node.Tls.ClientCertPassword)
                ? new X509Certificate2(node.Tls.ClientCertPath)
                : new X509Certificate2(node.Tls.ClientCertPath, node.Tls.ClientCertPassword);
            tls.Certificates.Add(clientCert);
        }

        return DicomClientFactory.Create(node.Host, node.Port, tls, node.CallingAet, node.CalledAet);
    }
}
