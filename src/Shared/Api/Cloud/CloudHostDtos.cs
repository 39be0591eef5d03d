/*
 * Holds the JSON contracts for the cloud host API: the create request, a host response, the
 * agent's cloud status, and the claim and report messages that carry provisioning tickets and
 * results. Omitted values fall back to the record defaults, so ProviderType is Linode unless a
 * caller sets it.
 */
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Cloud;

namespace AlreLio.Shared.Api.Cloud;

/// <summary>
/// Every parameter has a default, so a body that omits members gets Linode and nulls.
/// </summary>
public sealed record CreateCloudHostRequest(
   string ProviderType = CloudHostProviderTypes.Linode,
   string? RegionId = null,
   string? LinodeType = null,
   string? AgentVersion = null,
   string? LicensingServerUrl = null);

/// <summary>
/// Has the same properties and defaults as CloudHostRecord, so a field added to one must be added
/// to the other to appear in responses.
/// </summary>
public sealed class CloudHostResponse {
   public Guid Id { get; init; }
   public string ProviderType { get; init; } = CloudHostProviderTypes.Linode;
   public string State { get; init; } = CloudHostStates.Provisioning;
   public string? DeploymentType { get; init; }
   public DateTimeOffset? DeploymentTypeDecidedAtUtc { get; init; }
   public string? DeploymentTypeSource { get; init; }
   public string CurrentProvisionStatus { get; init; } = CloudHostProvisionStatus.Pending;
   public int ProvisionAttemptCount { get; init; }
   public DateTimeOffset NextProvisionAttemptAtUtc { get; init; }
   public string? LastProvisionError { get; init; }
   /// <summary>
   /// LaunchParameters and AgentConfig are JSON text held as strings and default to
   /// DurableJsonDefaults.EmptyObject, never null.
   /// </summary>
   public string LaunchParameters { get; init; } = DurableJsonDefaults.EmptyObject;
   public string Staleness { get; init; } = CloudHostStaleness.Recovered;
   public string? RegionId { get; init; }
   public string? LinodeType { get; init; }
   public string? AgentVersion { get; init; }
   public string? ProviderInstanceId { get; init; }
   public string? IpAddress { get; init; }
   public string? StatusMessage { get; init; }
   public DateTimeOffset? LastHeartbeatUtc { get; init; }
   public string? AgentId { get; init; }
   public string? DnsRecordId { get; init; }
   public string? DnsRecordName { get; init; }
   public bool ConfigEditingLocked { get; init; }
   public string AgentConfig { get; init; } = DurableJsonDefaults.EmptyObject;
   public string? ExpectedAgentConfig { get; init; }
   public string? AppliedAgentConfig { get; init; }
   public DateTimeOffset DesiredAtUtc { get; init; }
   public DateTimeOffset? ConvergedAtUtc { get; init; }
   public string ConfigPropagationStatus { get; init; } = AtlasAgentConfigPropagationStatus.NotApplicable;
   public string? ConfigPropagationError { get; init; }
   public DateTimeOffset CreatedAtUtc { get; init; }
   public DateTimeOffset UpdatedAtUtc { get; init; }
}

public sealed record AgentCloudStatusResponse(
   bool IsCloudHost,
   Guid? CloudHostId,
   bool IsCloudLaunchOrigin,
   string? PlatformCloudUiUrl);

public sealed record ClaimCloudHostProvisionRequest(
   string ProviderType = CloudHostProviderTypes.Linode,
   string[]? Capabilities = null);

/// <summary>
/// Ticket fields match CloudHostProvisioningTicketRecord: TicketId, Operation, LaunchParameters and
/// LeaseExpiresAtUtc; HasTicket tells whether one was returned.
/// </summary>
public sealed record ClaimCloudHostProvisionResponse(
   bool HasTicket,
   Guid? TicketId,
   CloudHostProvisionOperation? Operation,
   string? LaunchParameters,
   string? LinodeToken,
   int LinodeTokenTtlSec,
   int ObservedAttemptCount,
   DateTimeOffset? LeaseExpiresAtUtc);

/// <summary>
/// Every field defaults to null, so a report can carry any subset; ProviderInstanceId is a Guid?
/// here while the record and response hold it as a string.
/// </summary>
public sealed record ReportCloudHostProvisionRequest(
   string? ProvisionStatus = null,
   string? Staleness = null,
   Guid? ProviderInstanceId = null,
   string? IpAddress = null,
   string? StatusMessage = null,
   string? FailedPhase = null,
   string? ErrorMessage = null,
   string? ExpectedAgentConfig = null);
