/*
 * Record holding a primary DNS name and a reason, both init-only properties.
 */
namespace AlreLio.Api.Endpoints.Management;

public sealed record CertificateTaskAutoRenewPayload(string PrimaryDNSName, string Reason)
{
    public string PrimaryDNSName { get; init; } = PrimaryDNSName;
    public string Reason { get; init; } = Reason;
}
