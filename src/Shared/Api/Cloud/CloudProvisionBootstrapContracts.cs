using System.Text.Json.Serialization;

namespace AlreLio.Shared.Api.Cloud;

/// <summary>Agent asks the alrelio for the bootstrap tasks.</summary>
public sealed class ClaimCloudHostProvisionRequest
{
    /// <summary>Detected OS id (maps to playbook os_id, e.g. Ubuntu).</summary>
    [JsonPropertyName("os_id")]
    public required string OsId { get; init; }

    /// <summary>Detected codename (maps to playbook os_version_codename, e.g. focal).</summary>
    [JsonPropertyName("os_version_codename")]
    public required string OsVersionCodename { get; init; }
}

/// <summary>One bootstrap step for the agent to execute sequentially.</summary>
public sealed class CloudHostProvisionStepResponse
{
    /// <summary>Operator-facing step label.</summary>
    [JsonPropertyName("label")]
    public required string Label { get; init; }

    /// <summary>Script fragment for the step.</summary>
    [JsonPropertyName("script")]
    public required string Script { get; init; }
}

/// <summary>Bootstrap bundle for the agent.</summary>
public sealed class ClaimCloudHostProvisionResponse
{
    /// <summary>Cloud host id.</summary>
    [JsonPropertyName("id_host")]
    public Guid IdHost { get; init; }

    /// <summary>Daemon task id that must be echoed back on success/failure.</summary>
    [JsonPropertyName("id_task")]
    public Guid IdTask { get; init; }

    /// <summary>Resolved baseline playbook id.</summary>
    [JsonPropertyName("playbook_id")]
    public required string PlaybookId { get; init; }

    /// <summary>Ordered bootstrap steps.</summary>
    [JsonPropertyName("steps")]
    public required List<CloudHostProvisionStepResponse> Steps { get; init; }
}

/// <summary>Agent reports bootstrap success or failure for a cloud provision task.</summary>
public sealed class ReportCloudHostProvisionRequest
{
    /// <summary>Cloud host id.</summary>
    [JsonPropertyName("id_host")]
    public Guid IdHost { get; init; }

    /// <summary>Daemon task id received from the claim response.</summary>
    [JsonPropertyName("id_task")]
    public Guid IdTask { get; init; }

    /// <summary>Either <c>succeeded</c> or <c>failed</c>.</summary>
    [JsonPropertyName("outcome")]
    public required string Outcome { get; init; }

    /// <summary>Failure detail when outcome is failed.</summary>
    [JsonPropertyName("error")]
    public string? Error { get; init; }
}
