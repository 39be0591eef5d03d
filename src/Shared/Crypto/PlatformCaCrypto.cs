/*
 * Creates and uses an offline RSA certificate hierarchy: a self-signed platform root, plus TLS
 * server certificates and an agent identity CA signed by that root, plus agent client certificates
 * signed by the identity CA from agent CSRs. Each signing method imports the issuer's PKCS#8 key
 * and pairs it with the issuer certificate. It then clamps the requested lifetime to the issuer's
 * own validity through ResolveSignedValidity and returns DER bytes. Client certificates carry the
 * client GUID in a custom extension that TryGetClientIdFromCertificate reads back.
 */
using System.Formats.Asn1;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AlreLio.Shared.Crypto;

/// <summary>Offline platform CA + server cert sign + client agent cert sign + install token hashing.</summary>
public static class PlatformCaCrypto {
  /// <summary>Custom X.509 extension OID for embedding clientId (UTF8String).</summary>
  public const string ClientIdExtensionOid = "1.3.6.1.4.1.57474.1.1";

  public static (byte[] Pkcs8PrivateKey, byte[] CertificateDer) CreateCaKeyAndCertificate(string distinguishedName, int validityYears = 10) {
    using RSA rsa = RSA.Create(4096);
    // Backdating the start by five minutes lets hosts with slightly slow clocks accept the
    // certificate at once. The end counts from that backdated start.
    DateTimeOffset notBefore = DateTimeOffset.UtcNow.AddMinutes(-5);
    DateTimeOffset notAfter = notBefore.AddYears(validityYears);
    // The critical basic constraints mark this as a CA with path length 1, allowing one CA layer
    // beneath it. Key usage limits it to signing certificates and CRLs.
    X509Certificate2 cert = new CertificateRequest(distinguishedName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) {
      CertificateExtensions = { new X509BasicConstraintsExtension(true, true, 1, true), new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true) }
    }.CreateSelfSigned(notBefore, notAfter);
    try {
      byte[] pkcs8 = rsa.ExportPkcs8PrivateKey();
      return (pkcs8, cert.RawData);
    } finally {
      cert.Dispose();
    }
  }

  public static (byte[] Pkcs8PrivateKey, byte[] CertificateDer) SignTlsServerCertificate(
    ReadOnlySpan<byte> caPkcs8,
    ReadOnlySpan<byte> caCertDer,
    string hostName,
    int validityYears = 2
  ) {
    if (string.IsNullOrWhiteSpace(hostName)) {
      throw new ArgumentException("hostName is required.", nameof(hostName));
    }
    using X509Certificate2 caPublic = X509CertificateLoader.LoadCertificate(caCertDer);
    using RSA caPrivate = RSA.Create();
    caPrivate.ImportPkcs8PrivateKey(caPkcs8, out _);
    X509Certificate2 caWithKey = caPublic.CopyWithPrivateKey(caPrivate);
    try {
      using RSA serverKey = RSA.Create(2048);
      DateTimeOffset nowUtc = DateTimeOffset.UtcNow;
      DateTimeOffset issueBefore = nowUtc.AddMinutes(-5);
      // The requested end is derived from the same backdated start. ResolveSignedValidity then
      // pulls both ends inside the CA's window, so a 2-year request against a CA expiring in one
      // year ends when the CA does.
      DateTimeOffset requestedNotAfter = nowUtc.AddMinutes(-5).AddYears(validityYears);
      (DateTimeOffset notBefore, DateTimeOffset notAfter) = ResolveSignedValidity(issueBefore, requestedNotAfter, caPublic);
      CertificateRequest req = new($"CN={hostName.Trim()}", serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
      SubjectAlternativeNameBuilder san = new();
      if (IPAddress.TryParse(hostName.Trim(), out IPAddress? ip)) {
        san.AddIpAddress(ip);
      } else {
        san.AddDnsName(hostName.Trim());
      }
      req.CertificateExtensions.Add(san.Build());
      req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
      req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
      X509Certificate2 issued = req.Create(caWithKey, notBefore, notAfter, GenerateSerial());
      try {
        // The server key pair is generated here, so its private key is returned as PKCS#8
        // alongside the certificate.
        return (serverKey.ExportPkcs8PrivateKey(), issued.RawData);
      } finally {
        issued.Dispose();
      }
    } finally {
      caWithKey.Dispose();
    }
  }

  /// <summary>Issues the long-lived agent identity CA signed by the platform CA.</summary>
  public static (byte[] Pkcs8PrivateKey, byte[] CertificateDer) CreateAgentIdentityCa(
    ReadOnlySpan<byte> platformCaPkcs8,
    ReadOnlySpan<byte> platformCaCertDer,
    string distinguishedName = "CN=AlreLio Agent Identity CA",
    int validityYears = 10
  ) {
    using X509Certificate2 platformPublic = X509CertificateLoader.LoadCertificate(platformCaCertDer);
    using RSA platformPrivate = RSA.Create();
    platformPrivate.ImportPkcs8PrivateKey(platformCaPkcs8, out _);
    X509Certificate2 platformWithKey = platformPublic.CopyWithPrivateKey(platformPrivate);
    try {
      using RSA caKey = RSA.Create(4096);
      DateTimeOffset nowUtc = DateTimeOffset.UtcNow;
      DateTimeOffset issueBefore = nowUtc.AddMinutes(-5);
      DateTimeOffset requestedNotAfter = nowUtc.AddMinutes(-5).AddYears(validityYears);
      (DateTimeOffset notBefore, DateTimeOffset notAfter) = ResolveSignedValidity(issueBefore, requestedNotAfter, platformPublic);
      // The identity CA is marked as a CA with no path length limit and may sign certificates and
      // CRLs.
      CertificateRequest req = new(distinguishedName, caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) {
        CertificateExtensions = {
          new X509BasicConstraintsExtension(true, false, 0, true),
          new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true),
          new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.2") }, false)
        }
      };
      X509Certificate2 issued = req.Create(platformWithKey, notBefore, notAfter, GenerateSerial());
      try {
        return (caKey.ExportPkcs8PrivateKey(), issued.RawData);
      } finally {
        issued.Dispose();
      }
    } finally {
      platformWithKey.Dispose();
    }
  }

  /// <summary>Signs an agent client certificate from an agent-submitted CSR (key never leaves agent).</summary>
  public static byte[] SignAgentIdentityCertificate(
    ReadOnlySpan<byte> agentIdentityCaPkcs8,
    ReadOnlySpan<byte> agentIdentityCaCertDer,
    string clientSubjectDn,
    Guid clientId,
    ReadOnlySpan<byte> csrDer,
    int validityDays
  ) {
    // Lifetimes outside 1 to 365 days are rejected before any key material is loaded.
    if (validityDays is < 1 or > 365) {
      throw new ArgumentOutOfRangeException(nameof(validityDays), "validityDays must be between 1 and 365.");
    }
    using X509Certificate2 caPublic = X509CertificateLoader.LoadCertificate(agentIdentityCaCertDer);
    using RSA caPrivate = RSA.Create();
    caPrivate.ImportPkcs8PrivateKey(agentIdentityCaPkcs8, out _);
    X509Certificate2 caWithKey = caPublic.CopyWithPrivateKey(caPrivate);
    try {
      // With default load options the CSR's own signature is verified, so a request not signed by
      // the key it carries throws here. Only its public key is used afterwards.
      CertificateRequest parsedCsr = CertificateRequest.LoadSigningRequest(
        csrDer.ToArray(),
        HashAlgorithmName.SHA256,
        CertificateRequestLoadOptions.Default,
        RSASignaturePadding.Pkcs1
      );
      DateTimeOffset nowUtc = DateTimeOffset.UtcNow;
      DateTimeOffset issueBefore = nowUtc.AddMinutes(-5);
      DateTimeOffset requestedNotAfter = nowUtc.AddMinutes(-5).AddDays(validityDays);
      (DateTimeOffset notBefore, DateTimeOffset notAfter) = ResolveSignedValidity(issueBefore, requestedNotAfter, caPublic);
      // The subject comes from clientSubjectDn and every extension is added here, so the CSR's
      // requested subject and extensions have no effect on the issued certificate.
      CertificateRequest req = new(new X500DistinguishedName(clientSubjectDn), parsedCsr.PublicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
      req.CertificateExtensions.Add(BuildClientIdExtension(clientId));
      req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
      req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.2") }, false));
      X509Certificate2 issued = req.Create(caWithKey, notBefore, notAfter, GenerateSerial());
      try {
        return issued.RawData;
      } finally {
        issued.Dispose();
      }
    } finally {
      caWithKey.Dispose();
    }
  }

  /// <summary>SHA256 fingerprint of the CSR public key (hex, lowercase) for enroll ledger rows.</summary>
  public static string ComputePublicKeyFingerprintSha256FromCsr(ReadOnlySpan<byte> csrDer) {
    CertificateRequest req = CertificateRequest.LoadSigningRequest(
      csrDer.ToArray(),
      HashAlgorithmName.SHA256,
      CertificateRequestLoadOptions.Default,
      RSASignaturePadding.Pkcs1
    );
    // The hash covers the DER SubjectPublicKeyInfo rather than the CSR bytes, so it stays the same
    // for any CSR or certificate carrying that key. The result is 64 lowercase hex characters.
    byte[] spki = req.PublicKey.ExportSubjectPublicKeyInfo();
    byte[] digest = SHA256.HashData(spki);
    return Convert.ToHexString(digest).ToLowerInvariant();
  }

  public static Guid? TryGetClientIdFromCertificate(X509Certificate2 cert) {
    // Returns the first extension with the client-id OID whose content decodes as a DER UTF8String
    // holding a parseable GUID. Malformed matches are skipped, not thrown. Null means none was
    // found.
    foreach (X509Extension ext in cert.Extensions) {
      if (ext.Oid?.Value != ClientIdExtensionOid) {
        continue;
      }
      try {
        AsnReader asn = new(ext.RawData, AsnEncodingRules.DER);
        string s = asn.ReadCharacterString(UniversalTagNumber.UTF8String);
        if (Guid.TryParse(s, out Guid id)) {
          return id;
        }
      } catch {
        // ignore
      }
    }
    return null;
  }

  public static string ComputeThumbprintSha256(X509Certificate2 cert) {
    // Hashes the whole DER certificate, giving 64 lowercase hex characters.
    byte[] hash = SHA256.HashData(cert.RawData);
    return Convert.ToHexString(hash).ToLowerInvariant();
  }

  /// <summary>
  /// Unsalted SHA-256 over UTF-8 bytes, so the same token always gives the same hash. The input is
  /// not trimmed, so surrounding whitespace changes the result.
  /// </summary>
  public static string HashEnrollmentToken(string plaintext) {
    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(plaintext);
    byte[] hash = SHA256.HashData(bytes);
    return Convert.ToHexString(hash).ToLowerInvariant();
  }

  public static string GenerateEnrollmentToken() {
    byte[] random = RandomNumberGenerator.GetBytes(32);
    // 32 random bytes become 64 hex characters after the "enr_" prefix, 68 characters in all.
    return "enr_" + Convert.ToHexString(random).ToLowerInvariant();
  }

  private static X509Extension BuildClientIdExtension(Guid clientId) {
    AsnWriter writer = new(AsnEncodingRules.DER);
    // The GUID is written in its hyphenated 36-character "D" form, which is the form
    // TryGetClientIdFromCertificate parses back.
    writer.WriteCharacterString(UniversalTagNumber.UTF8String, clientId.ToString("D"));
    return new X509Extension(ClientIdExtensionOid, writer.Encode(), critical: false);
  }

  private static byte[] GenerateSerial() {
    byte[] serial = new byte[16];
    RandomNumberGenerator.Fill(serial);
    // Clearing the top bit of the first byte keeps the 16-byte DER INTEGER serial positive.
    serial[0] &= 0x7F;
    return serial;
  }

  /// <summary>
  /// Example: a request from now-5min to now+2y against an issuer valid until now+1y becomes
  /// now-5min to now+1y. A start before the issuer's own start moves up to it.
  /// </summary>
  internal static (DateTimeOffset NotBefore, DateTimeOffset NotAfter) ResolveSignedValidity(
    DateTimeOffset requestedNotBefore,
    DateTimeOffset requestedNotAfter,
    X509Certificate2 issuer
  ) {
    ArgumentNullException.ThrowIfNull(issuer);
    DateTimeOffset notBefore = requestedNotBefore;
    if (notBefore < issuer.NotBefore) {
      notBefore = issuer.NotBefore;
    }
    DateTimeOffset notAfter = requestedNotAfter;
    if (notAfter > issuer.NotAfter) {
      notAfter = issuer.NotAfter;
    }
    // An expired issuer, or an issuer whose window does not overlap the request, leaves an empty
    // or inverted window and fails here instead of issuing.
    if (notAfter <= notBefore) {
      throw new InvalidOperationException("The signing CA does not have enough remaining validity for the requested certificate lifetime.");
    }
    return (notBefore, notAfter);
  }
}
