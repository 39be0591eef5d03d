/*
 * Request records for creating and updating domains and certificates, for System.Text.Json, with
 * explicit JSON names for the DNS name properties. A create request defaults to a server-generated
 * key, TPM-preferred custody and either algorithm.
 */
using AlreLio.Shared.Persistence.Catalogue;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Requests;

public sealed record CreateDomainRequest([property: JsonPropertyName("dnsName")] string DNSName, string Email);

public sealed record UpdateDomainRequest(string Email);

public sealed record CreateCertificateRequest(
    string ParentDomain,
    [property: JsonPropertyName("primaryDnsName")] string PrimaryDNSName,
    string Email,
    string[] SubjectAlternativeNames,
    CertificateKeySourceKind KeySource = CertificateKeySourceKind.ServerGenerated,
    CertificateKeyCustodyKind KeyCustody = CertificateKeyCustodyKind.TpmPreferred,
    CertificateKeyAlgorithmKind KeyAlgorithm = CertificateKeyAlgorithmKind.Either,
    Guid? IdCaProfile = null);

/// <summary>
/// The key options and profile are nullable with null defaults, so a caller can leave them out.
/// </summary>
public sealed record UpdateCertificateRequest(
    string ParentDomain,
    string Email,
    string[] SubjectAlternativeNames,
    CertificateKeySourceKind? KeySource = null,
    CertificateKeyCustodyKind? KeyCustody = null,
    CertificateKeyAlgorithmKind? KeyAlgorithm = null,
    Guid? IdCaProfile = null);
