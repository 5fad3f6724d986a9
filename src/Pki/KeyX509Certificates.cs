using System;
using System.Security.Cryptography.X509Certificates;

namespace FidoKeyManager.Pki;

/// <summary>
/// A certificate with its private key, read from a .p12/.pfx file, and the CA certificates of that file.
/// </summary>
public class KeyX509Certificates : IDisposable
{
    public readonly X509Certificate2 certificate;
    public readonly X509Certificate2Collection caCertificates;

    public KeyX509Certificates(X509Certificate2 certificate, X509Certificate2Collection caCertificates)
    {
        this.certificate = certificate;
        this.caCertificates = caCertificates;
    }

    public void Dispose()
    {
        certificate.Dispose();
        foreach (X509Certificate2 ca in caCertificates)
            ca.Dispose();
        GC.SuppressFinalize(this);
    }
}
