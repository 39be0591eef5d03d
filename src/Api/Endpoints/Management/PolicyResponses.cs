/*
 * Immutable records that shape certificate policy data for the management endpoints: a summary
 * form for lists, and a detail form that adds a description, a wildcard flag, the key algorithm
 * and CSR subject defaults.
 */
using AlreLio.Data;

namespace AlreLio.Api.Endpoints.Management;

public sealed record CertificatePolicyListItemResponse(
    Guid Id,
    string Name,
    bool Enabled,
    int Priority,
    IReadOnlyList<string> AllowedActions,
    string? PrimaryDNSNameExact,
    string? DNSNamePattern,
    Guid? IdDNSDomain,
    string KeySource,
    string KeyCustody,
    Guid? IdCaProfile);

/// <summary>
/// CsrSubjectDefaults has a default of null, so constructors may omit it as the last argument.
/// </summary>
public sealed record CertificatePolicyResponse(
    Guid Id,
    string Name,
    string? Description,
    bool Enabled,
    int Priority,
    IReadOnlyList<string> AllowedActions,
    string? PrimaryDNSNameExact,
    string? DNSNamePattern,
    Guid? IdDNSDomain,
    bool WildcardAllowed,
    string KeySource,
    string KeyCustody,
    string KeyAlgorithm,
    Guid? IdCaProfile,
    CsrSubjectDefaultsResponse? CsrSubjectDefaults = null);

public sealed record CreateCertificatePolicyGrantRequest(Guid AgentGroupId);
