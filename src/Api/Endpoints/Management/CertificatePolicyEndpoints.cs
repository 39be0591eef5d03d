namespace AlreLio.Api.Endpoints.Management;

/// <summary>Body for creating a certificate policy.</summary>
public sealed record CreateCertificatePolicyRequest(
    string Name,
    IReadOnlyList<string> AllowedActions,
    string? PrimaryDNSNameExact = null,
    string? DNSNamePattern = null,
    Guid? IdDNSDomain = null,
    bool WildcardAllowed = false,
    string? KeySource = null,
    string? KeyCustody = null,
    string? KeyAlgorithm = null,
    Guid? IdCaProfile = null,
    CsrSubjectDefaultsResponse? CsrSubjectDefaults = null);

/// <summary>Body for partially updating a certificate policy.</summary>
public sealed record UpdateCertificatePolicyRequest(
    string? Name = null,
    string? Description = null,
    bool? Enabled = null,
    int? Priority = null,
    IReadOnlyList<string>? AllowedActions = null,
    string? PrimaryDNSNameExact = null,
    string? DNSNamePattern = null,
    Guid? IdDNSDomain = null,
    bool? WildcardAllowed = null,
    string? KeySource = null,
    string? KeyCustody = null,
    string? KeyAlgorithm = null,
    Guid? IdCaProfile = null,
    bool ClearCaProfile = false,
    bool ClearIdDNSDomain = false,
    CsrSubjectDefaultsResponse? CsrSubjectDefaults = null);

/// <summary>Pre-filled CSR subject DN.</summary>
public sealed record CsrSubjectDefaultsResponse(
    string? Organization = null,
    string? OrganizationalUnit = null,
    string? Locality = null,
    string? State = null,
    string? Country = null,
    string? CommonName = null);
