/*
 * Data shapes for the cloud-host API: creating a host for an agent, listing hosts and their
 * provisioning state, an agent reading its cloud status, claiming a provisioning task by sending
 * its OS id and version codename, and reporting the outcome. The claim response carries the host
 * and task ids, a playbook id and labeled script steps. CloudJsonContext source-generates
 * System.Text.Json serializers for these types, and for the step and host lists and the status
 * enum, with lower snake_case property names.
 */
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Api.Cloud;

public class CreateCloudHostRequest
{
    /// <summary>
    /// Only the agent id is sent; the response returns the host's own Id alongside it.
    /// </summary>
    public Guid IdAgent { get; init; }
}

public class CloudHostResponse
{
    public Guid Id { get; init; }
    public Guid IdAgent { get; init; }
    public required string AgentName { get; init; } = null!;
    public AlreLio.Shared.Persistence.Cloud.CloudHostProvisionStatus ProvisionStatus { get; init; }
    public DateTime? ProvisionedAtUtc { get; init; }
    public string? ProvisionError { get; init; }
    public string? ProvisionPlaybookId { get; init; }
    public Guid? IdProvisioningTask { get; init; }
    public DateTime? AgentLastSeenAtUtc { get; init; }
    public string? AgentLastSeenIp { get; init; }
    public DateTime CreatedAtUtc { get; init; }
}

public class AgentCloudStatusResponse
{
    public bool Enabled { get; init; }
    public Guid? IdHost { get; init; }
    public AlreLio.Shared.Persistence.Cloud.CloudHostProvisionStatus? ProvisionStatus { get; init; }
    public Guid? IdProvisioningTask { get; init; }
    public string? ProvisionPlaybookId { get; init; }
}

public class ClaimCloudHostProvisionRequest
{
    public required string OsId { get; init; }
    public required string OsVersionCodename { get; init; }
}

public class ClaimCloudHostProvisionResponse
{
    public Guid IdHost { get; init; }
    public Guid IdTask { get; init; }
    public required string PlaybookId { get; init; } = null!;
    /// <summary>
    /// Being required, callers must set Steps; the empty-list initializer is then replaced.
    /// </summary>
    public required List<CloudHostProvisionStepResponse> Steps { get; init; } = [];
}

public class ReportCloudHostProvisionRequest
{
    /// <summary>
    /// IdHost and IdTask carry the same ids returned by the claim response, tying the report to
    /// that claim.
    /// </summary>
    public Guid IdHost { get; init; }
    public Guid IdTask { get; init; }
    /// <summary>
    /// Outcome is a free-form string, and no allowed values are enforced here.
    /// </summary>
    public required string Outcome { get; init; }
    public string? Error { get; init; }
}

public class CloudHostProvisionStepResponse
{
    public required string Label { get; init; } = null!;
    public required string Script { get; init; } = null!;
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
[JsonSerializable(typeof(CreateCloudHostRequest))]
[JsonSerializable(typeof(CloudHostResponse))]
[JsonSerializable(typeof(List<CloudHostResponse>))]
[JsonSerializable(typeof(AgentCloudStatusResponse))]
[JsonSerializable(typeof(ClaimCloudHostProvisionRequest))]
[JsonSerializable(typeof(ClaimCloudHostProvisionResponse))]
[JsonSerializable(typeof(ReportCloudHostProvisionRequest))]
[JsonSerializable(typeof(CloudHostProvisionStepResponse))]
[JsonSerializable(typeof(List<CloudHostProvisionStepResponse>))]
[JsonSerializable(typeof(AlreLio.Shared.Persistence.Cloud.CloudHostProvisionStatus))]
public sealed partial class CloudJsonContext : JsonSerializerContext
{
}
