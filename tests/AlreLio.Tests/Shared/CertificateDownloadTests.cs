using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Contracts;
using AlreLio.Shared.Crypto;

namespace AlreLio.Tests.Shared;

/// <summary>Stored certificate material exported for download, and the If-Modified-Since answer.</summary>
public sealed class CertificateDownloadTests : IDisposable
{
    private const string Password = "correct horse";
    private readonly string _dir = Directory.CreateTempSubdirectory("alrelio-download-").FullName;
    private readonly CertificateInfo _cert;
    private readonly byte[] _leafDer;

    public CertificateDownloadTests()
    {
        var (caKey, caDer) = PlatformCaCrypto.CreateCaKeyAndCertificate("CN=Download Test CA", 1);
        // The leaf key is stored as a "PRIVATE KEY" PEM and is read back as RSA in the PKCS#8
        // check.
        var (leafKey, leafDer) = PlatformCaCrypto.SignTlsServerCertificate(caKey, caDer, "www.example.com", 1);
        _leafDer = leafDer;
        var leafPem = PemEncoding.WriteString("CERTIFICATE", leafDer) + "\n";
        var caPem = PemEncoding.WriteString("CERTIFICATE", caDer) + "\n";
        _cert = new CertificateInfo
        {
            PrimaryDNSName = "www.example.com",
            CertificatePath = Write("cert.pem", leafPem),
            ChainPath = Write("chain.pem", caPem),
            FullChainPath = Write("fullchain.pem", leafPem + caPem),
            PrivateKeyPath = Write("privkey.pem", PemEncoding.WriteString("PRIVATE KEY", leafKey) + "\n"),
        };
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Write(string name, string content)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, content);
        return path;
    }

    private Task<(byte[] Content, string FileName)> Export(string type, string? format, string? password = null) =>
        CertificateDownloadExport.ExportAsync(_cert, _cert.PrimaryDNSName, type, format, password);

    [Fact]
    public async Task Stored_material_is_exported_in_each_format()
    {
        // With no format given, fullchain comes back byte for byte as the stored PEM file.
        var (pem, pemName) = await Export("fullchain", null);
        Assert.Equal(File.ReadAllBytes(_cert.FullChainPath), pem);
        Assert.Equal("www.example.com-fullchain.pem", pemName);

        var (der, derName) = await Export("cert", "DER");
        Assert.Equal(_leafDer, der);
        Assert.Equal("www.example.com-cert.der", derName);

        // " PFX " is accepted despite its spaces and case. Type concat yields a PKCS#12 bundle of
        // two certificates, the leaf with its private key and the CA.
        var (p12, p12Name) = await Export("concat", " PFX ", Password);
        var keystore = X509CertificateLoader.LoadPkcs12Collection(p12, Password);
        Assert.Equal(2, keystore.Count);
        Assert.True(keystore.Single(c => c.RawData.SequenceEqual(_leafDer)).HasPrivateKey);
        Assert.Equal("www.example.com-bundle.p12", p12Name);

        // Exported as PKCS#7, the chain holds only the CA certificate, not the leaf.
        var (p7, _) = await Export("chain", "p7b");
        var chain = new X509Certificate2Collection();
        chain.Import(p7);
        Assert.Equal("CN=Download Test CA", Assert.Single(chain).Subject);

        // pkcs8 with a password gives an encrypted PEM. Its public key must match the leaf's, and
        // the extension is .p8.
        var (p8, p8Name) = await Export("privkey", "pkcs8", Password);
        using var key = RSA.Create();
        key.ImportFromEncryptedPem(Encoding.UTF8.GetString(p8), Password);
        using var leaf = X509CertificateLoader.LoadCertificate(_leafDer);
        Assert.Equal(leaf.GetRSAPublicKey()!.ExportSubjectPublicKeyInfo(), key.ExportSubjectPublicKeyInfo());
        Assert.Equal("www.example.com-privkey.p8", p8Name);
        // ContentTypeAndExtension maps a format name alone, here pkcs12 to its MIME type and .p12.
        Assert.Equal(("application/x-pkcs12", ".p12"), CertificateDownloadExport.ContentTypeAndExtension("pkcs12"));
    }

    [Fact]
    public async Task A_stored_ec_private_key_is_exported_encrypted()
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Replaces the RSA key with an EC key in "EC PRIVATE KEY" form, and the export must still
        // give encrypted PKCS#8.
        File.WriteAllText(_cert.PrivateKeyPath, ec.ExportECPrivateKeyPem() + "\n");

        var (p8, _) = await Export("privkey", "pkcs8", Password);

        using var key = ECDsa.Create();
        key.ImportFromEncryptedPem(Encoding.UTF8.GetString(p8), Password);
        Assert.Equal(ec.ExportSubjectPublicKeyInfo(), key.ExportSubjectPublicKeyInfo());
    }

    [Theory]
    [InlineData("fullchain", "der", null)]
    [InlineData("privkey", "pkcs7", null)]
    [InlineData("cert", "pkcs12", Password)]
    [InlineData("fullchain", "pkcs8", null)]
    [InlineData("concat", "zip", null)]
    [InlineData("concat", "pkcs12", null)]
    [InlineData("privkey", "jks", "short")]
    public async Task A_format_that_does_not_fit_the_type_or_lacks_its_password_is_refused(string type, string format, string? password)
    {
        // The cases are four types paired with a format that does not fit them, the unknown format
        // zip, pkcs12 without a password, and jks with the password "short".
        await Assert.ThrowsAsync<ArgumentException>(() => Export(type, format, password));
    }

    [Fact]
    public void If_Modified_Since_answers_not_modified_until_the_material_changes()
    {
        // The .800 s fraction matters because an HTTP date carries whole seconds only.
        var written = new DateTime(2025, 3, 4, 5, 6, 7, 800, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(_cert.FullChainPath, written);
        File.SetLastWriteTimeUtc(_cert.PrivateKeyPath, written.AddMinutes(-1));
        File.SetLastWriteTimeUtc(_cert.CertificatePath, written.AddMinutes(-2));

        Assert.True(CertificateDownloadConditional.TryParseIfModifiedSinceHeader("Tue, 04 Mar 2025 05:06:07 GMT", out var since));
        Assert.Equal(new DateTime(2025, 3, 4, 5, 6, 7, DateTimeKind.Utc), since);
        Assert.False(CertificateDownloadConditional.TryParseIfModifiedSinceHeader("yesterday", out _));

        var fullchain = CertificateDownloadConditional.GetMaterialLastWriteUtc(_cert, "fullchain")!.Value;
        // Since is 05:06:07 and the file time reads back as 05:06:07, so it counts as not
        // modified; one second earlier counts as modified.
        Assert.True(CertificateDownloadConditional.IsNotModifiedSince(since, fullchain));
        Assert.False(CertificateDownloadConditional.IsNotModifiedSince(since.AddSeconds(-1), fullchain));
        // A bundle is as new as its newest file; the key alone is older.
        Assert.Equal(fullchain, CertificateDownloadConditional.GetMaterialLastWriteUtc(_cert, "pem-bundle"));
        // The key file was written at 05:05:07.800, yet it equals since minus one minute,
        // 05:05:07, so the returned time is cut to whole seconds.
        Assert.Equal(since.AddMinutes(-1), CertificateDownloadConditional.GetMaterialLastWriteUtc(_cert, "key"));
        // Once the chain file is gone, its material has no time, and the result is null.
        File.Delete(_cert.ChainPath);
        Assert.Null(CertificateDownloadConditional.GetMaterialLastWriteUtc(_cert, "chain"));
    }
}
