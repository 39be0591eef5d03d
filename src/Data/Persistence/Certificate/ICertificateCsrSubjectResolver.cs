using AlreLio.Shared.Certificate;
using AlreLio.Shared.Persistence.Catalogue;
using System.Security.Cryptography.X509Certificates;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>
/// Resolves the CSR subject/SAN to use for a certificate operation. For an ACME managed
/// certificate the issued (still-valid) leaf certificate for the same primary DNS name is
/// reused so its subject/SAN (and CAA result) is kept consistent across renewals; DN/IP/email
/// SANs typed on the previous leaf are carried over too. Falls back to the request's own
/// subject/SAN when no existing issued certificate exists.
/// </summary>
public interface ICertificateCsrSubjectResolver
{
    /// <summary>
    /// Falls back to the request's own subject and SAN when no still-valid issued leaf exists for
    /// its primary DNS name.
    /// </summary>
    Task<CsrSubjectResolution> ResolveForRequestAsync(CertificateRequestEntity request, CancellationToken ct = default);
    /// <summary>
    /// A null certificate means the previous leaf must be found by the primary DNS name; a supplied
    /// certificate has its SANs carried over.
    /// </summary>
    Task<CsrSubjectResolution> ResolveForPrimaryDNSNameAsync(string primaryDNSName, X509Certificate2? issuedCertificate = null, CancellationToken ct = default);
}
