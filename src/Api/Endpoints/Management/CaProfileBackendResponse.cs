/*
 * Immutable response record for one CA profile backend; IdCredentialSecret may be null.
 */
namespace AlreLio.Api.Endpoints.Management;

public sealed record CaProfileBackendResponse(
    Guid Id,
    Guid IdCaProfile,
    string SystemCaKind,
    string DisplayName,
    int Priority,
    CaProviderCapabilitiesDto Capabilities,
    Guid? IdCredentialSecret);
