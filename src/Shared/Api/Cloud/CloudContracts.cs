using System.Text.Json.Serialization;
using AlreLio.Shared.Persistence.Cloud;

namespace AlreLio.Shared.Api.Cloud;

/// <summary>Body for creating a cloud-managed host linked 1:1 to an existing agent.</summary>
public sealed class CreateCloudHostRequest
{
    /// <summary>Agent id that will back this cloud host.</summary>
    [JsonPropertyName("id_agent")]
    public Guid IdAgent { get; init; }
}

/// <summary>Cloud host row enriched with agent display fields.</summary>
public sealed class CloudHostResponse
{
    /// <summary>Host id.</summary>
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    /// <summary>Linked agent id.</summary>
    [JsonPropertyName("id_agent")]
    public Guid IdAgent { get; init; }

    /// <summary>Linked agent internal name.</summary>
    [JsonPropertyName("agent_name")]
    public required string AgentName { get; init; }

    /// <summary>Provisioning status.</summary>
    [JsonPropertyName("provision_status")]
    public CloudHostProvisionStatus ProvisionStatus { get; init; }

    /// <summary>UTC when provisioning succeeded.</summary>
    [JsonPropertyName("provisioned_at_utc")]
    public DateTime? ProvisionedAtUtc { get; init; }

    /// <summary>Failure text when status is failed.</summary>
    [JsonPropertyName("provision_error")]
    public string? ProvisionError { get; init; }

    /// <summary>Resolved playbook id for this host’s OS, when available.</summary>
    [JsonPropertyName("provision_playbook_id")]
    public string? ProvisionPlaybookId { get; init; }

    /// <summary>Latest cloud provision task id for this host, when any.</summary>
    [JsonPropertyName("id_provisioning_task")]
    public Guid? IdProvisioningTask { get; init; }

    /// <summary>Agent’s last reported connection time (UTC), when known.</summary>
    [JsonPropertyName("agent_last_seen_at_utc")]
    public DateTime? AgentLastSeenAtUtc { get; init; }

    /// <summary>Agent’s last reported public IP, when known.</summary>
    [JsonPropertyName("agent_last_seen_ip")]
    public string? AgentLastSeenIp { get; init; }

    /// <summary>UTC created.</summary>
    [JsonPropertyName("created_at_utc")]
    public DateTime CreatedAtUtc { get; init; }
}

/// <summary>Agent poll view: whether this agent is a cloud host root.</summary>
public sealed class AgentCloudStatusResponse
{
    /// <summary>True when a cloud host row exists for the authenticated agent.</summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; }

    /// <summary>Host id when <see cref="Enabled" /> is true.</summary>
    [JsonPropertyName("id_host")]
    public Guid? IdHost { get; init; }

    /// <summary>Host provision status when <see cref="Enabled" /> is true.</summary>
    [JsonPropertyName("provision_status")]
    public CloudHostProvisionStatus? ProvisionStatus { get; init; }

    /// <summary>Latest cloud provision task id for the host, when any.</summary>
    [JsonPropertyName("id_provisioning_task")]
    public Guid? IdProvisioningTask { get; init; }

    /// <summary>Resolved playbook id when known.</summary>
    [JsonPropertyName("provision_playbook_id")]
    public string? ProvisionPlaybookId { get; init; }
}
