/*
 * Defines the request and response shapes for agent enrollment and install playbook listings.
 * Properties with JsonPropertyName use snake_case names on the wire; the rest keep the
 * serializer's default naming.
 */
using System.Text.Json.Serialization;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>
/// Incoming JSON must use the keys "distribution" and "release_channel"; a PascalCase
/// "ReleaseChannel" key would not bind without case-insensitive matching.
/// </summary>
public sealed record EnrollmentSetupRequest(
    [property: JsonPropertyName("distribution")] string Distribution,
    [property: JsonPropertyName("release_channel")] string ReleaseChannel);

public sealed record EnrollmentCommandStepResponse(string Label, string Command);

/// <summary>
/// Carries the same fields as EnrollmentCommandsResponse plus Token, so the two can be used with or
/// without a token.
/// </summary>
public sealed record EnrollmentSetupResponse(
    string Token,
    [property: JsonPropertyName("agent_public_server_url")] string AgentPublicServerUrl,
    [property: JsonPropertyName("apt_distribution_hint")] string AptDistributionHint,
    [property: JsonPropertyName("distribution")] string Distribution,
    IReadOnlyList<EnrollmentCommandStepResponse> Steps);

public sealed record EnrollmentCommandsResponse(
    [property: JsonPropertyName("agent_public_server_url")] string AgentPublicServerUrl,
    [property: JsonPropertyName("apt_distribution_hint")] string AptDistributionHint,
    [property: JsonPropertyName("distribution")] string Distribution,
    IReadOnlyList<EnrollmentCommandStepResponse> Steps);

public sealed record InstallPlaybookItemResponse(string Id, string Label);

public sealed record InstallPlaybooksResponse(IReadOnlyList<InstallPlaybookItemResponse> Playbooks);
