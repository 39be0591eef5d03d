/*
 * Immutable records that carry request and response data for CA profiles, system CA descriptions
 * with their capability flags, and create and update payloads for profile backends.
 */
namespace AlreLio.Api.Endpoints.Management;

public sealed record CreateCaProfileRequest(string Name);
public sealed record UpdateCaProfileRequest(string Name);

public sealed record CaProfileResponse(Guid Id, string Name);

public sealed record CaProviderCapabilitiesDto(
    bool SupportsAcme,
    bool SupportsWildcard,
    bool SupportsEcc,
    bool SupportsAutoRenew,
    bool SupportsEv,
    bool SupportsCustomApproverFlow);

public sealed record SystemCaResponse(
    string Kind,
    string DisplayName,
    CaProviderCapabilitiesDto Capabilities);

public sealed record CreateCaProfileBackendRequest(
    string SystemCaKind,
    int Priority,
    Guid? IdCredentialSecret);

/// <summary>
/// Every field except ClearCredentialSecret is nullable, so an update may leave any of them out.
/// </summary>
public sealed record UpdateCaProfileBackendRequest(
    string? SystemCaKind,
    int? Priority,
    Guid? IdCredentialSecret,
    bool ClearCredentialSecret);
