using System.Text.Json.Serialization;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>
/// Certificate-relevant fields copied from the main catalogue row (signing inputs and subject).
/// </summary>
/// <param name="PrimaryDNSName">Primary subject DNS name.</param>
/// <param name="ParentDomain">Parent domain (not a DNS name in the SAN set).</param>
/// <param name="Email">Contact email attested in CSRs.</param>
/// <param name="KeySource">How the private key is sourced (<c>Server</c> or <c>Agent</c>).</param>
/// <param name="KeyCustody">Whether the private key may be retained server-side.</param>
/// <param name="KeyAlgorithm">Requested key algorithm (<c>RSA</c> or <c>EC</c>).</param>
/// <param name="SubjectAlternativeNames">Subject Alternative Names (empty array when NULL).</param>
/// <param name="IdCaProfile">CA profile attributed for ACME orders, if set.</param>
public sealed record CertificateCatalogueSnapshotResponse(
    [property: JsonPropertyName("primaryDnsName")] string PrimaryDNSName,
    string ParentDomain,
    string Email,
    string KeySource,
    string KeyCustody,
    string KeyAlgorithm,
    string[] SubjectAlternativeNames,
    Guid? IdCaProfile);
