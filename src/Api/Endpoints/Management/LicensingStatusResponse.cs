using Aurora.Licensing.ClientSDK;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>
/// Licensing status page. Install id and hub fingerprint are null while licensing is not
/// configured; the quotas are null when their service is not registered.
/// </summary>
public sealed class LicensingStatusResponse
{
    public bool LicensingConfigured { get; init; }
    public string? AuthBaseUrl { get; init; }
    public Guid? InstallId { get; init; }
    public string? HubHostnameHash { get; init; }
    public string? HubPlatform { get; init; }
    public string? HubOsVersion { get; init; }
    public LicensingEnabledFeatures EnabledFeatures { get; init; } = new();
    public LicensingProductAlertsResponse ProductAlerts { get; init; } = new();
    public LicensingServerValidationResponse? ServerValidation { get; init; }
    public LicensingAggregateLimitsResponse AggregateLimits { get; init; } = new();
    public DNSLicenseQuotaResponse? DNSQuota { get; init; }
    public AgentLicenseQuotaResponse? AgentQuota { get; init; }
    public List<LicensingBindingListItemResponse> Bindings { get; init; } = [];
}

public sealed class LicensingEnabledFeatures
{
    public bool Dns { get; init; }
    public bool Certificates { get; init; }
    public bool Atlas { get; init; }
    public bool Password { get; init; }
}

/// <summary>A null entry means no banner for that product.</summary>
public sealed class LicensingProductAlertsResponse
{
    public LicensingProductAlertResponse? Dns { get; init; }
    public LicensingProductAlertResponse? Certificates { get; init; }
    public LicensingProductAlertResponse? Atlas { get; init; }
    public LicensingProductAlertResponse? Password { get; init; }
}

public sealed class LicensingProductAlertResponse
{
    public string Kind { get; init; } = string.Empty;
    public string? Message { get; init; }
    public DateTime? LastValidatedUtc { get; init; }
    public DateTime? GraceEndsAtUtc { get; init; }
    public DateTime? NextRefreshDueUtc { get; init; }
    public DateTime? ValidUntilUtc { get; init; }
}

public sealed class LicensingServerValidationResponse
{
    public bool Succeeded { get; init; }
    public DateTime? LastAttemptUtc { get; init; }
    public DateTime? NextValidationUtc { get; init; }
    public DateTime? GraceEndsAtUtc { get; init; }
    public string? Detail { get; init; }
}

/// <summary>Limits summed over the operational bindings of each product.</summary>
public sealed class LicensingAggregateLimitsResponse
{
    public int TotalDNSZones { get; init; }
    public int TotalDNSProviders { get; init; }
    public int TotalCertificates { get; init; }
    public int TotalClientSeats { get; init; }
}

/// <summary>Remaining counts are null while the quota is not enforced.</summary>
public sealed class DNSLicenseQuotaResponse
{
    public bool Enforced { get; init; }
    public int MaxDNSZones { get; init; }
    public int MaxDNSProviders { get; init; }
    public int UsedDNSZones { get; init; }
    public int UsedDNSProviders { get; init; }
    public int? RemainingDNSZones { get; init; }
    public int? RemainingDNSProviders { get; init; }
    public bool CanAddDNSZone { get; init; }
    public bool CanAddDNSProvider { get; init; }
}

public sealed class AgentLicenseQuotaResponse
{
    public bool Enforced { get; init; }
    public bool CertificatesProductEnabled { get; init; }
    public int MaxClientSeats { get; init; }
    public int UsedClientSeats { get; init; }
    public int? RemainingClientSeats { get; init; }
    public bool CanAddAgent { get; init; }
}

/// <summary>ValidityStatus is Pending (not validated yet), Valid, Grace or Invalid.</summary>
public sealed class LicensingBindingListItemResponse
{
    public Guid IdSubscription { get; init; }
    public string ProductSlug { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public DateTime BoundAtUtc { get; init; }
    public string ValidityStatus { get; init; } = string.Empty;
    public DateTime? ValidUntilUtc { get; init; }
    public DateTime? LastValidatedUtc { get; init; }
}

/// <summary>
/// Body of POST /management/licensing/bindings/complete: the raw bind envelope pasted from the
/// licensing server's activation tab, with the subscription it names.
/// </summary>
public sealed class CompleteHubBindingRequest
{
    public Guid IdSubscription { get; init; }
    public LicenseAssertionDto? LicenseAssertion { get; init; }
    public string? BindEnvelopeJson { get; init; }
}
