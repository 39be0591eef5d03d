using System;
using System.Text.Json.Serialization;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>Response body when an agent installation was accepted.</summary>
public sealed record AgentInstallAcceptedResponse(
    [property: JsonPropertyName("task_id")] Guid TaskId);
