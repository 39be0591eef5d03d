namespace AlreLio.Shared.Persistence.Cloud;

/// <summary>
/// Domain persistence entity <c>CloudHostEntity</c> (table <c>cloud_host</c>).
/// </summary>
public sealed class CloudHostEntity
{
    /// <summary>Primary key.</summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Registered agent UUID.
    /// </summary>
    public Guid IdAgent { get; set; }

    /// <summary>
    /// Active provisioning task on the alrelio, when a deploy job is running.
    /// </summary>
    public Guid? IdProvisioningAlreLioTask { get; set; }

    /// <summary>Whether admin has enabled provisioning for this host. Not a provider lifecycle status.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Provisioning status of the host.</summary>
    public CloudHostProvisionStatus ProvisionStatus { get; set; } = CloudHostProvisionStatus.NotProvisioned;

    /// <summary>Set on a successful <c>cloud_host.provision</c> task.</summary>
    public DateTime? ProvisionedAtUtc { get; set; }

    /// <summary>
    /// Last error from a failed provisioning task.
    /// </summary>
    public string? ProvisionError { get; set; }

    /// <summary>
    /// Playbook id that produced ProvisionedAtUtc (informational).
    /// </summary>
    public string? ProvisionPlaybookId { get; set; }

    /// <summary>Registration time (mirrors the joined agent row).</summary>
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>Soft-delete timestamp (mirrors the joined agent row).</summary>
    public DateTime? DeletedAt { get; set; }
}

/// <summary>
/// List row that pairs a host entity with fields read from its registered agent, so callers need no
/// second lookup per host.
/// </summary>
public sealed class CloudHostListItem
{
    /// <summary>
    /// Carries ProvisionStatus, Enabled and soft-delete state; the agent fields below are read-only
    /// extras for display.
    /// </summary>
    public required CloudHostEntity Host { get; init; }
    public required string AgentName { get; init; }
    /// <summary>
    /// Null when the agent has never reported in; callers should treat that as unseen rather than
    /// stale.
    /// </summary>
    public DateTime? AgentLastSeenAtUtc { get; init; }
    public string? AgentLastSeenIp { get; init; }
    /// <summary>
    /// Defaults to false when the query supplies no value.
    /// </summary>
    public bool AgentHasActiveCredential { get; init; }
}
