using FidoKeyManager.Components;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace FidoKeyManager.Pki;

public static class KeyImportManager
{
    /// <summary>
    /// One entry per certificate of the file that has a private key (exportable), each with its own copies of
    /// the file's other certificates as CA certificates. A wrong password throws CryptographicException.
    /// </summary>
    public static DisposableList<KeyX509Certificates> LoadCertificates(string pfxPath, string pfxPassword)
    {
        X509Certificate2Collection all = X509CertificateLoader.LoadPkcs12CollectionFromFile(pfxPath, pfxPassword, X509KeyStorageFlags.Exportable,
            new Pkcs12LoaderLimits { PreserveCertificateAlias = true });
        var result = new DisposableList<KeyX509Certificates>();
        var cas = all.Where(c => !c.HasPrivateKey).ToList();
        foreach (X509Certificate2 cert in all.Where(c => c.HasPrivateKey))
        {
            var caCopies = new X509Certificate2Collection();
            foreach (var ca in cas)
                caCopies.Add(X509CertificateLoader.LoadCertificate(ca.RawData));
            result.Add(new KeyX509Certificates(cert, caCopies));
        }
        foreach (var ca in cas)
            ca.Dispose();
        return result;
    }
}
