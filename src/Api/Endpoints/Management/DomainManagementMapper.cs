/*
 * Builds the API response records for managed DNS domains from persisted domain entities. Domain
 * and zone responses both use MapProviders, so provider ordering and credential handling match in
 * both. Registration, DNSSEC and registrar-provider parts are not read from the domain; callers
 * pass them in.
 */
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Domain;

namespace AlreLio.Api.Endpoints.Management;

public static class DomainManagementMapper
{
    /// <summary>
    /// Any status other than the three listed, including unlisted enum values, maps to "none".
    /// </summary>
    public static string SyncStatusSlug(DNSProviderSyncStatus status) => status switch
    {
        DNSProviderSyncStatus.Running => "running",
        DNSProviderSyncStatus.Succeeded => "succeeded",
        DNSProviderSyncStatus.Failed => "failed",
        _ => "none"
    };

    /// <summary>
    /// Providers are sorted by type and then by Id, so the order is stable across calls. The
    /// credential becomes a boolean that is true only when it is non-null and non-empty; the
    /// credential text is not put in the response.
    /// </summary>
    public static DNSProviderResponse[] MapProviders(ManagedDNSDomain d) =>
        [.. d.Providers
            .OrderBy(p => p.ProviderType)
            .ThenBy(p => p.Id)
            .Select(p => new DNSProviderResponse(
                p.Id,
                DNSProviderTypeJsonConverter.ToJsonValue(p.ProviderType),
                p.ServerAddress,
                DNSProviderControlCapabilityKindJsonConverter.ToJsonValue(p.CapabilityKind),
                p.RndcPort,
                !string.IsNullOrEmpty(p.Credential),
                p.TsigAlgorithm,
                p.TsigKeyName,
                p.LastSyncAttemptAtUtc,
                p.LastSyncedAtUtc,
                SyncStatusSlug(p.ExternalSyncStatus),
                p.Name))];

    /// <summary>
    /// The certificate count is the size of the domain's Certificates collection. The optional
    /// sections stay null unless the caller supplies them.
    /// </summary>
    public static DomainResponse ToDomainResponse(
        ManagedDNSDomain d,
        DomainRegistrationStateResponse? registration = null,
        DomainDnssecStateResponse? dnssec = null,
        DomainRegistrarProviderResponse? registrarProvider = null) =>
        new(d.Id, d.DNSName, d.Email, d.Certificates.Count, MapProviders(d), registration, dnssec, registrarProvider);

    public static DomainRegistrarProviderResponse ToRegistrarProviderResponse(DomainRegistrarProviderLink link) =>
        new(link.ProviderId, link.ProviderType, link.Name, link.EnvironmentKind);

    public static DNSZoneResponse ToDNSZoneResponse(ManagedDNSDomain d) =>
        new(d.DNSName, d.Email, MapProviders(d));
}

public sealed record DomainRegistrationContactResponse(
    string Role,
    string? Email,
    string? Organization,
    string? DisplayName);

public sealed record DomainRegistrationDataAvailabilityResponse(
    bool IsMonitored,
    bool HasRegistrar,
    bool HasExpiry,
    bool HasTransferLock,
    bool HasRegistrant,
    bool HasAdministrativeContact,
    bool HasTechnicalContact);

/// <summary>
/// The expiry figures and expiring or expired flags are filled in by the caller; this mapper does
/// not compute them.
/// </summary>
public sealed record DomainRegistrationStateResponse(
    string? RegistrarName,
    DateTime? ExpiresAtUtc,
    int? DaysUntilExpiry,
    bool IsExpiringSoon,
    bool IsExpired,
    string? TransferLockKind,
    IReadOnlyList<string> StatusKinds,
    Guid? ContactsChangedAlarmId,
    DateTime? LastCheckedAtUtc,
    string? LastCheckError,
    IReadOnlyList<DomainRegistrationContactResponse> Contacts,
    DomainRegistrationDataAvailabilityResponse DataAvailability);
