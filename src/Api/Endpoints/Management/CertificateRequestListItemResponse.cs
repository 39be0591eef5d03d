namespace AlreLio.Api.Endpoints.Management;

/// <summary>
/// JSON wire shape for certificate request list rows.
/// </summary>
public sealed record CertificateRequestListItemResponse(
    Guid Id,
    Guid AgentId,
    string AgentName,
    [property: System.Text.Json.Serialization.JsonPropertyName("primaryDnsName")] string PrimaryDNSName,
    IReadOnlyList<string> SubjectAlternativeNames,
    [property: System.Text.Json.Serialization.JsonPropertyName("parentDnsZone")] string ParentDNSZone,
    string Status,
    string KeySource,
    Guid? CaProfileId,
    Guid? ManagedCertificateId,
    Guid? CaProfileBackendUsedId,
    DateTime CreatedAtUtc,
    DateTime? CompletedAtUtc,
    string? FailureReason,
    IReadOnlyList<string> NextSteps);
