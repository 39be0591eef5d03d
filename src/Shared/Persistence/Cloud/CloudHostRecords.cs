/*
 * Defines the stored shapes of a cloud host and of a provisioning ticket. A host carries its
 * provisioning progress, launch parameters, network and DNS details, and the desired and applied
 * agent configuration with propagation status. A ticket belongs to one host through CloudHostId,
 * and the retry endpoint fetches a host's latest ticket and retries it by Id.
 */
namespace AlreLio.Shared.Persistence.Cloud;

/// <summary>
/// Same properties and defaults as CloudHostResponse, which the API sends back.
/// </summary>
public sealed record CloudHostRecord {
   public Guid Id { get; init; }
   public string ProviderType { get; init; } = CloudHostProviderTypes.Linode;
   public string State { get; init; } = CloudHostStates.Provisioning;
   public string? DeploymentType { get; init; }
   public DateTimeOffset? DeploymentTypeDecidedAtUtc { get; init; }
   public string? DeploymentTypeSource { get; init; }
   /// <summary>
   /// The create endpoint treats Pending here together with a NextProvisionAttemptAtUtc of
   /// DateTimeOffset.MinValue, the default for an unset value, as the signal to start provisioning
   /// at once.
   /// </summary>
   public string CurrentProvisionStatus { get; init; } = CloudHostProvisionStatus.Pending;
   public int ProvisionAttemptCount { get; init; }
   public DateTimeOffset NextProvisionAttemptAtUtc { get; init; }
   public string? LastProvisionError { get; init; }
   /// <summary>JSON object of launch parameters captured at create time for automatic provision retries.</summary>
   public string LaunchParameters { get; init; } = DurableJsonDefaults.EmptyObject;
   public string Staleness { get; init; } = CloudHostStaleness.Recovered;
   public string? RegionId { get; init; }
   public string? LinodeType { get; init; }
   public string? AgentVersion { get; init; }
   /// <summary>
   /// Held as a string, though ReportCloudHostProvisionRequest sends it as Guid?.
   /// </summary>
   public string? ProviderInstanceId { get; init; }
   public string? IpAddress { get; init; }
   public string? StatusMessage { get; init; }
   public DateTimeOffset? LastHeartbeatUtc { get; init; }
   public string? AgentId { get; init; }
   public string? DnsRecordId { get; init; }
   public string? DnsRecordName { get; init; }
   public bool ConfigEditingLocked { get; init; }
   /// <summary>JSON object of agent configuration edits deferred while a reprovision runs.</summary>
   public string AgentConfig { get; init; } = DurableJsonDefaults.EmptyObject;
   /// <summary>
   /// Nullable, unlike AgentConfig, which defaults to an empty JSON object.
   /// </summary>
   public string? ExpectedAgentConfig { get; init; }
   public string? AppliedAgentConfig { get; init; }
   public DateTimeOffset DesiredAtUtc { get; init; }
   public DateTimeOffset? ConvergedAtUtc { get; init; }
   /// <summary>
   /// Starts as NotApplicable until configuration propagation sets another status.
   /// </summary>
   public string ConfigPropagationStatus { get; init; } = AtlasAgentConfigPropagationStatus.NotApplicable;
   public string? ConfigPropagationError { get; init; }
   public DateTimeOffset CreatedAtUtc { get; init; }
   public DateTimeOffset UpdatedAtUtc { get; init; }
}

/// <summary>
/// A provisioning ticket for one host: the operation to run, a copy of its launch parameters, an
/// attempt count and an optional lease.
/// </summary>
public sealed record CloudHostProvisioningTicketRecord {
   public Guid Id { get; init; }
   public Guid CloudHostId { get; init; }
   public CloudHostProvisionOperation Operation { get; init; }
   public string LaunchParameters { get; init; } = DurableJsonDefaults.EmptyObject;
   public int AttemptCount { get; init; }
   /// <summary>
   /// Both lease times stay null until set.
   /// </summary>
   public DateTimeOffset? LeasedAtUtc { get; init; }
   public DateTimeOffset? LeaseExpiresAtUtc { get; init; }
   public DateTimeOffset CreatedAtUtc { get; init; }
   public DateTimeOffset UpdatedAtUtc { get; init; }
}
