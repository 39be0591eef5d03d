/*
 * Covers the crypto of agent identity end to end. A platform CA and an agent identity CA under it
 * are created once and shared. Each test makes an enrollment key and CSR in its own temporary
 * directory through FilePemPrivateKeyStore. PlatformCaCrypto issues and inspects certificates, and
 * PlatformCaChainValidator checks chains and host names. Request signing is traced from the
 * envelope through the serialized header to verification, including a tampered copy. Further tests
 * cover enrollment token hashing, the validity bounds for signing, the TLS server certificate and
 * the names and key kinds of generated CSRs.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Crypto;
using AlreLio.Shared.Keys;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Tests.Shared;

/// <summary>
/// The crypto of the agent API: the platform CA and the agent identity CA under it, the agent's
/// enrollment CSR, its signed certificate, the signed requests and the enrollment token hash.
/// </summary>
public sealed class AgentCryptoTests : IDisposable
{
    /// <summary>
    /// Built on first use and then reused by every test in the class, so all tests see the same
    /// CAs.
    /// </summary>
    private static readonly Lazy<(byte[] Key, byte[] Cert, byte[] AgentCaKey, byte[] AgentCaCert)> Cas = new(() =>
    {
        var (key, cert) = PlatformCaCrypto.CreateCaKeyAndCertificate("CN=AlreLio Test Platform CA");
        var (agentCaKey, agentCaCert) = PlatformCaCrypto.CreateAgentIdentityCa(key, cert);
        return (key, cert, agentCaKey, agentCaCert);
    });

    private readonly string _dir = Directory.CreateTempSubdirectory("alrelio-agent-key-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Writes the agent key to identity/client.key and returns the CSR as DER. PemEncoding.Find
    /// locates the base64 body between the PEM markers, and decoding it gives the bytes the signing
    /// methods take.
    /// </summary>
    private (byte[] CsrDer, string KeyPath) AgentCsr()
    {
        var keyPath = Path.Combine(_dir, "identity", "client.key");
        using var store = new FilePemPrivateKeyStore();
        var csrPem = store.GenerateEnrollmentKey("CN=agent-request", keyPath).CsrPem;
        return (Convert.FromBase64String(csrPem[PemEncoding.Find(csrPem).Base64Data]), keyPath);
    }

    [Fact]
    public void An_enrolled_agent_gets_a_certificate_of_the_platform_chain_and_signs_its_requests()
    {
        var cas = Cas.Value;
        var (csrDer, keyPath) = AgentCsr();
        var clientId = Guid.NewGuid();

        // The leaf is signed by the agent identity CA, not the platform CA. The client id is
        // passed apart from the subject and is read back below. Its validity of 30 days lies
        // inside the accepted range of 1 to 365.
        var leafDer = PlatformCaCrypto.SignAgentIdentityCertificate(
            cas.AgentCaKey, cas.AgentCaCert, $"CN=agent-{clientId:N}", clientId, csrDer, 30);

        using var leaf = X509CertificateLoader.LoadCertificate(leafDer);
        using var platform = X509CertificateLoader.LoadCertificate(cas.Cert);
        using var agentCa = X509CertificateLoader.LoadCertificate(cas.AgentCaCert);
        Assert.True(PlatformCaChainValidator.ValidateAgentIdentityClientCertificate(leaf, platform, agentCa));
        Assert.Equal(clientId, PlatformCaCrypto.TryGetClientIdFromCertificate(leaf));
        Assert.Equal($"CN=agent-{clientId:N}", leaf.Subject);
        // The fingerprint from the CSR must equal the lowercase hex SHA-256 of the issued
        // certificate's SubjectPublicKeyInfo, so a key can be matched before and after issuance.
        Assert.Equal(
            Convert.ToHexString(SHA256.HashData(leaf.PublicKey.ExportSubjectPublicKeyInfo())).ToLowerInvariant(),
            PlatformCaCrypto.ComputePublicKeyFingerprintSha256FromCsr(csrDer));

        // The agent signs with the key the CSR came from; the server verifies with the certificate.
        using var agentKey = RSA.Create();
        // The stored enrollment key is read as RSA, which it must be for this import to succeed.
        agentKey.ImportFromPem(File.ReadAllText(keyPath));
        var body = Encoding.UTF8.GetBytes("{\"status\":\"ok\"}");
        // Sign is given the envelope with an empty SignatureBase64; a copy carrying the result is
        // what gets serialized into the header.
        var unsigned = new AgentRequestSignatureEnvelope
        {
            AgentId = clientId,
            TimestampUtc = DateTime.UtcNow,
            Nonce = Guid.NewGuid(),
            Method = "post",
            Path = "/v1/api/clients/credentials/renew",
            BodySha256 = AgentRequestSignature.ComputeBodySha256(body),
            SignatureBase64 = "",
        };
        var header = AgentRequestSignature.SerializeHeader(new AgentRequestSignatureEnvelope
        {
            AgentId = unsigned.AgentId, TimestampUtc = unsigned.TimestampUtc, Nonce = unsigned.Nonce,
            Method = unsigned.Method, Path = unsigned.Path, BodySha256 = unsigned.BodySha256,
            SignatureBase64 = AgentRequestSignature.Sign(agentKey, unsigned),
        });

        // Parsing the serialized header must give back an envelope that verifies against the
        // leaf's public key.
        Assert.True(AgentRequestSignature.TryParseHeader(header, out var received, out _));
        using var publicKey = leaf.GetRSAPublicKey()!;
        Assert.True(AgentRequestSignature.Verify(publicKey, received!));
        Assert.Equal(AgentRequestSignature.ComputeBodySha256(body), received!.BodySha256);
        // Only Path changes, gaining an "x", and the signature is kept, so failing verification
        // shows that Path is covered by the signature.
        var tampered = new AgentRequestSignatureEnvelope
        {
            AgentId = received.AgentId, TimestampUtc = received.TimestampUtc, Nonce = received.Nonce,
            Method = received.Method, Path = received.Path + "x", BodySha256 = received.BodySha256,
            SignatureBase64 = received.SignatureBase64,
        };
        Assert.False(AgentRequestSignature.Verify(publicKey, tampered));
    }

    [Fact]
    public void The_enrollment_token_is_stored_as_its_sha256()
    {
        var token = PlatformCaCrypto.GenerateEnrollmentToken();

        // The token is "enr_" followed by 64 lowercase hex digits. Its stored form is the
        // lowercase hex SHA-256 of its UTF-8 bytes, prefix included.
        Assert.Matches("^enr_[0-9a-f]{64}$", token);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant(),
            PlatformCaCrypto.HashEnrollmentToken(token));
        // Hashing is case-sensitive, so an upper-cased token does not match the stored hash.
        Assert.NotEqual(PlatformCaCrypto.HashEnrollmentToken(token), PlatformCaCrypto.HashEnrollmentToken(token.ToUpperInvariant()));
    }

    [Fact]
    public void A_certificate_of_another_chain_is_not_an_agent_identity()
    {
        var cas = Cas.Value;
        // A second chain built the same way; its leaf is well formed but does not descend from the
        // shared CAs.
        var (otherKey, otherCert) = PlatformCaCrypto.CreateCaKeyAndCertificate("CN=Other CA", 1);
        var (otherAgentCaKey, otherAgentCaCert) = PlatformCaCrypto.CreateAgentIdentityCa(otherKey, otherCert);
        var leafDer = PlatformCaCrypto.SignAgentIdentityCertificate(
            otherAgentCaKey, otherAgentCaCert, "CN=intruder", Guid.NewGuid(), AgentCsr().CsrDer, 7);

        using var leaf = X509CertificateLoader.LoadCertificate(leafDer);
        using var platform = X509CertificateLoader.LoadCertificate(cas.Cert);
        using var agentCa = X509CertificateLoader.LoadCertificate(cas.AgentCaCert);
        // The leaf chains to the other CA, so validation against the shared platform and agent CAs
        // fails.
        Assert.False(PlatformCaChainValidator.ValidateAgentIdentityClientCertificate(leaf, platform, agentCa));
        // A CA with one year left never issues past its own end.
        using var otherAgentCa = X509CertificateLoader.LoadCertificate(otherAgentCaCert);
        using var other = X509CertificateLoader.LoadCertificate(otherCert);
        Assert.Equal(other.NotAfter, otherAgentCa.NotAfter);
    }

    [Fact]
    public void A_csr_is_signed_only_when_sound_and_for_one_to_365_days()
    {
        var cas = Cas.Value;
        var csr = AgentCsr().CsrDer;
        // Flipping every bit of the fifth byte from the end corrupts the CSR, so signing must fail
        // with a crypto error.
        var broken = (byte[])csr.Clone();
        broken[^5] ^= 0xFF;

        // Validity of 0 and 366 days sit just outside the accepted range of 1 to 365 days.
        Assert.Throws<ArgumentOutOfRangeException>(() => PlatformCaCrypto.SignAgentIdentityCertificate(
            cas.AgentCaKey, cas.AgentCaCert, "CN=a", Guid.NewGuid(), csr, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => PlatformCaCrypto.SignAgentIdentityCertificate(
            cas.AgentCaKey, cas.AgentCaCert, "CN=a", Guid.NewGuid(), csr, 366));
        // ThrowsAny also accepts subclasses of CryptographicException.
        Assert.ThrowsAny<CryptographicException>(() => PlatformCaCrypto.SignAgentIdentityCertificate(
            cas.AgentCaKey, cas.AgentCaCert, "CN=a", Guid.NewGuid(), broken, 30));
    }

    [Fact]
    public void The_agent_tls_server_certificate_names_its_host()
    {
        var cas = Cas.Value;
        // The TLS server certificate is signed by the platform CA itself, not by the agent
        // identity CA.
        var (_, serverDer) = PlatformCaCrypto.SignTlsServerCertificate(cas.Key, cas.Cert, "127.0.0.1");

        using var server = X509CertificateLoader.LoadCertificate(serverDer);
        using var platform = X509CertificateLoader.LoadCertificate(cas.Cert);
        Assert.True(PlatformCaChainValidator.ValidateServerCertificate(server, platform, " 127.0.0.1 "));
        Assert.False(PlatformCaChainValidator.ValidateServerCertificate(server, platform, "alrelio.example"));
    }

    [Theory]
    [InlineData(CertificateKeyAlgorithmKind.Either, CertificateKeyAlgorithmKind.RSA2048)]
    [InlineData(CertificateKeyAlgorithmKind.RSA4096, CertificateKeyAlgorithmKind.RSA4096)]
    [InlineData(CertificateKeyAlgorithmKind.ECDSAP256, CertificateKeyAlgorithmKind.ECDSAP256)]
    [InlineData(CertificateKeyAlgorithmKind.ECDSAP384, CertificateKeyAlgorithmKind.ECDSAP384)]
    [InlineData(CertificateKeyAlgorithmKind.ECDSAP521, CertificateKeyAlgorithmKind.ECDSAP521)]
    public void A_generated_csr_carries_the_asked_key_and_names(CertificateKeyAlgorithmKind asked, CertificateKeyAlgorithmKind carried)
    {
        // The SAN input is cleaned up: the leading space is trimmed, the case-only duplicate is
        // dropped and the empty entry is skipped, leaving two names. Either is expected to come
        // out as RSA2048.
        var (csrPem, keyPem) = TlsCsrGenerator.Generate(
            "www.example.com", [" www.example.com", "WWW.example.com", "", "api.example.com"], asked,
            new ClientCsrSubjectOptions { CommonName = "www.example.com", Organization = "A, B", Country = "de" });

        Assert.Equal(carried, CertificateCsrKeyAlgorithmInspector.TryDetectKeyAlgorithm(csrPem));
        var request = CertificateRequest.LoadSigningRequestPem(
            csrPem, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
        // The organization "A, B" is quoted because of its comma, and the country "de" is
        // upper-cased to DE.
        Assert.Equal("CN=www.example.com, O=\"A, B\", C=DE", request.SubjectName.Name);
        var san = new X509SubjectAlternativeNameExtension(request.CertificateExtensions.Single(e => e.Oid!.Value == "2.5.29.17").RawData);
        Assert.Equal(["www.example.com", "api.example.com"], san.EnumerateDnsNames());
        Assert.Contains("PRIVATE KEY", keyPem);
    }
}
