/*
 * Carries the certificate details returned to agents; the CSR defaults and key policy strings are
 * null unless a caller supplies them.
 */
using AlreLio.Api.Endpoints.Management;

namespace AlreLio.Api.Endpoints;

internal sealed record AgentCertificateDetailResponse(
    string PrimaryDNSName,
    IReadOnlyList<string> DNSNames,
    DateTime? ExpiryDate,
    bool IsExpiringSoon,
    int? DaysUntilExpiry,
    CsrSubjectDefaultsResponse? CsrSubjectDefaults = null,
    string? KeySource = null,
    string? KeyCustody = null);
