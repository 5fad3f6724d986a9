/*
 * Wraps one token certificate for a list and works out its display strings from the certificate
 * each time they are read. The constructor subscribes to the shared TranslationSource, which keeps
 * the instance referenced until Dispose unsubscribes. Dispose also releases the certificate; a
 * second call returns at once.
 */
using FidoKeyManager.Components;
using FidoKeyManager.Properties;
using System;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace FidoKeyManager.Models;

/// <summary>
/// A certificate on the token as the certificate list shows it. Owns the certificate and disposes it.
/// </summary>
public class CertificateInfo : BaseClassPropertyChanged, IDisposable
{
    /// <summary>
    /// The lambdas read the names at each use so they follow the current language; array order is
    /// display order, so DigitalSignature with KeyCertSign lists those two names in that order.
    /// </summary>
    private static readonly (X509KeyUsageFlags Flag, Func<string> Name)[] _keyUsageNames =
    [
        (X509KeyUsageFlags.DigitalSignature, () => Resources.DigitalSignature),
        (X509KeyUsageFlags.NonRepudiation, () => Resources.NonRepudiation),
        (X509KeyUsageFlags.KeyEncipherment, () => Resources.KeyEncipherment),
        (X509KeyUsageFlags.DataEncipherment, () => Resources.DataEncipherment),
        (X509KeyUsageFlags.KeyAgreement, () => Resources.KeyAgreement),
        (X509KeyUsageFlags.KeyCertSign, () => Resources.CertificateSigning),
        (X509KeyUsageFlags.CrlSign, () => Resources.CRLSigning),
        (X509KeyUsageFlags.EncipherOnly, () => Resources.EncipherOnly),
        (X509KeyUsageFlags.DecipherOnly, () => Resources.DecipherOnly),
    ];

    private bool _isCertificateSelected;
    private bool _disposed;

    public byte[] CkaId { get; }
    public X509Certificate2? Certificate { get; }

    public bool IsCertificateSelected
    {
        get => _isCertificateSelected;
        set
        {
            _isCertificateSelected = value;
            OnPropertyChanged(nameof(IsCertificateSelected));
        }
    }

    /// <summary>
    /// A null certificate gives empty strings for these three texts.
    /// </summary>
    public string Subject => Certificate?.GetNameInfo(X509NameType.SimpleName, false) ?? string.Empty;
    public string Issuer => Certificate?.GetNameInfo(X509NameType.SimpleName, true) ?? string.Empty;
    /// <summary>
    /// Both ends use the yyyy-MM-dd format, joined by " - ".
    /// </summary>
    public string Validity => Certificate == null ? string.Empty : $"{Certificate.NotBefore:yyyy-MM-dd} - {Certificate.NotAfter:yyyy-MM-dd}";

    /// <summary>
    /// The key usages in the current language, joined by ", "; empty without a key usage extension.
    /// </summary>
    public string KeyUsages
    {
        get
        {
            // Only the first key usage extension counts; without one the flags are None, nothing
            // matches and the join is empty.
            var flags = Certificate?.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault()?.KeyUsages ?? X509KeyUsageFlags.None;
            return string.Join(", ", _keyUsageNames.Where(k => flags.HasFlag(k.Flag)).Select(k => k.Name()));
        }
    }

    public CertificateInfo(byte[] ckaId, X509Certificate2? cert)
    {
        CkaId = ckaId;
        Certificate = cert;
        TranslationSource.Instance.PropertyChanged += OnLanguageChanged;
    }

    /// <summary>
    /// Only KeyUsages is raised again, because the other texts come from the certificate and not
    /// from the language.
    /// </summary>
    private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e) => OnPropertyChanged(nameof(KeyUsages));

    public void Dispose()
    {
        // Guards against a second unsubscribe and a second certificate dispose.
        if (_disposed)
            return;
        _disposed = true;
        TranslationSource.Instance.PropertyChanged -= OnLanguageChanged;
        Certificate?.Dispose();
        GC.SuppressFinalize(this);
    }
}
