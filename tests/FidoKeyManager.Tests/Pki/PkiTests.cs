/*
 * Builds a temporary password-protected PFX and checks how KeyImportManager and RalnonoPki load
 * it. It also tests helpers for curve OID bytes, NUL-padded unmanaged strings, CK_VERSION text and
 * key-usage names. The constructor writes the file and records the CA and leaf thumbprints the
 * load test compares against. Dispose deletes the file after each test, so the case that
 * overwrites it with non-PFX bytes affects only its own instance.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using FidoKeyManager.Models;
using FidoKeyManager.Pki;
using FidoKeyManager.Properties;
using Xunit;

namespace FidoKeyManager.Tests.Pki;

public class PkiTests : IDisposable
{
    /// <summary>
    /// A fresh temporary file is created for each test instance, and Dispose removes it.
    /// </summary>
    private readonly string _pfxPath = Path.GetTempFileName();
    private readonly string _caThumbprint;
    private readonly string[] _leafThumbprints;

    // A PFX with two keyed leaf certificates and the CA certificate (no key) that signed them.
    public PkiTests()
    {
        var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
        var notAfter = notBefore.AddYears(1);
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caRequest = new CertificateRequest("CN=Test CA", caKey, HashAlgorithmName.SHA256);
        // Marks the certificate as a certificate authority in a critical extension before it signs
        // the two leaves below.
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caRequest.CreateSelfSigned(notBefore, notAfter);
        // Reloading from the raw bytes drops the private key, so the PFX holds the CA certificate
        // without a key.
        using var caPublic = X509CertificateLoader.LoadCertificate(ca.RawData);
        var file = new X509Certificate2Collection(caPublic);
        for (byte i = 1; i <= 2; i++)
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest($"CN=Leaf {i}", key, HashAlgorithmName.SHA256);
            // The serial numbers are the single bytes 1 and 2; the returned leaf has no private
            // key, so a keyed copy is what goes into the file.
            using var leaf = request.Create(ca, notBefore, notAfter, [i]);
            file.Add(leaf.CopyWithPrivateKey(key));
        }
        // The export password is the "secret" the tests pass back in.
        File.WriteAllBytes(_pfxPath, file.Export(X509ContentType.Pkcs12, "secret")!);
        _caThumbprint = ca.Thumbprint;
        // Only the two keyed leaves are recorded; the CA copy has no key.
        _leafThumbprints = file.Where(c => c.HasPrivateKey).Select(c => c.Thumbprint).ToArray();
        // Disposes the keyed leaf copies, which have no using of their own.
        foreach (var cert in file)
            cert.Dispose();
    }

    public void Dispose() => File.Delete(_pfxPath);

    [Fact]
    public void LoadCertificates_GivesEachKeyedCertificateItsOwnCopyOfTheCaCertificates()
    {
        using var entries = KeyImportManager.LoadCertificates(_pfxPath, "secret");

        // Calling Order() on both sides makes the check independent of the order in which entries
        // come back.
        Assert.Equal(_leafThumbprints.Order(), entries.Select(e => e.certificate.Thumbprint).Order());
        // The leaf keys must come through with exportable private parameters, because
        // ExportParameters(true) fails otherwise.
        Assert.All(entries, e => Assert.NotNull(e.certificate.GetECDsaPrivateKey()!.ExportParameters(true).D));
        Assert.All(entries, e => Assert.Equal(_caThumbprint, Assert.Single(e.caCertificates).Thumbprint));
        // Dropping one entry (as ExcludeExistingCertificate does) leaves the other's CA certificate usable.
        entries.RemoveAt(0);
        Assert.Equal(_caThumbprint, entries[0].caCertificates[0].Thumbprint);
    }

    [Theory]
    [InlineData("secret", true, RalnonoPki.RalnonoPkiError.None, 2)]
    [InlineData("wrong", true, RalnonoPki.RalnonoPkiError.PinIncorrect, 0)]
    [InlineData("secret", false, RalnonoPki.RalnonoPkiError.CommandFailed, 0)]
    public void RalnonoPkiLoadCertificates_MapsWrongPasswordAndBadFile(string password, bool validFile, RalnonoPki.RalnonoPkiError error, int count)
    {
        // Replaces the PFX with a few bytes that are not a PKCS#12 file, so the password is right
        // but the content is not.
        if (!validFile)
            File.WriteAllBytes(_pfxPath, [0x30, 0x03, 0x02, 0x01, 0x03]);

        using var entries = RalnonoPki.LoadCertificates(_pfxPath, password);

        // LastError is static state set by the load, so it is read straight after the call.
        Assert.Equal(error, RalnonoPki.LastError);
        Assert.Equal(count, entries.Count);
    }

    [Theory]
    [InlineData("1.2.840.10045.3.1.7", null, "06082A8648CE3D030107")]
    [InlineData(null, "ECDSA_P256", "06082A8648CE3D030107")]
    [InlineData(null, "secp384r1", "06052B81040022")]
    [InlineData(null, "nistP521", "06052B81040023")]
    [InlineData("1.3.132.0.10", "secp256k1", null)]
    [InlineData(null, "brainpoolP256r1", null)]
    public void GetNistCurveNameBytes_EncodesNistCurvesByValueOrName(string? value, string? friendlyName, string? expectedHex)
    {
        // The Oid is built from either a dotted value or a friendly name. The expected hex is the
        // DER object identifier: tag 06, a length byte, then the OID bytes. Curves other than the
        // three NIST ones, such as secp256k1 and brainpoolP256r1, throw CryptographicException.
        var oid = new Oid(value, friendlyName);
        if (expectedHex == null)
            Assert.Throws<CryptographicException>(() => EcParamConverter.GetNistCurveNameBytes(oid));
        else
            Assert.Equal(expectedHex, Convert.ToHexString(EcParamConverter.GetNistCurveNameBytes(oid)));
    }

    [Theory]
    [InlineData("Token", 33, 33)]
    [InlineData("A label longer than thirty-two bytes_SN0001", 33, 44)]
    [InlineData("1234", 0, 5)]
    public void ToHGlobalPtr_PadsWithNulsToSizeAndNeverCuts(string text, int size, int expectedSize)
    {
        using HGlobalBuffer buffer = text.ToHGlobalPtr(size);
        // The size is at least the text's UTF-8 length plus one NUL. The 43-byte label with size
        // 33 becomes 44, and "1234" with size 0 becomes 5, while "Token" is padded up to 33.
        Assert.Equal(expectedSize, buffer.Size);
        byte[] data = new byte[expectedSize];
        Marshal.Copy(buffer, data, 0, expectedSize);
        // Every byte past the text must be NUL.
        Assert.Equal(text + new string('\0', expectedSize - text.Length), System.Text.Encoding.UTF8.GetString(data));
        using HGlobalBuffer none = ((string?)null).ToHGlobalPtr(33);
        // A null string gives a zero pointer instead of a buffer.
        Assert.Equal(IntPtr.Zero, (nint)none);
    }

    [Theory]
    [InlineData((byte)2, (byte)0, "2.0")]
    [InlineData((byte)2, (byte)5, "2.05")]
    [InlineData((byte)2, (byte)10, "2.10")]
    [InlineData((byte)1, (byte)100, "Invalid version")]
    public void CkVersion_FormatsMinorWithTwoDigits(byte major, byte minor, string expected)
    {
        // The minor number is printed with two digits, so 5 becomes "05" and 10 stays "10"; a
        // minor of 100 gives "Invalid version".
        Assert.Equal(expected, new RalnonoPki.CK_VERSION { Major = major, Minor = minor }.ToString());
    }

    [Fact]
    public void CertificateInfo_NamesKeyUsagesFromResources()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Usage", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.DecipherOnly, true));
        using var info = new CertificateInfo([1], request.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1)));
        using var none = new CertificateInfo([2], null);

        // The names come from the resources and are joined with ", " in flag order; a
        // CertificateInfo without a certificate lists none.
        Assert.Equal($"{Resources.DigitalSignature}, {Resources.CertificateSigning}, {Resources.DecipherOnly}", info.KeyUsages);
        Assert.Equal("", none.KeyUsages);
    }
}
