/*
 * Immutable records that shape agent group responses, covering group details with their conditions
 * and member lists from preview or refresh, plus the request body for a remote agent install.
 */
using AlreLio.Api;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>
/// GroupKind and ConditionMode are plain strings rather than enums, and RefreshedAtUtc may be null.
/// </summary>
public sealed record AgentGroupDetailResponse(
    Guid Id,
    string Name,
    string? Description,
    string GroupKind,
    string ConditionMode,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    DateTime? RefreshedAtUtc,
    IReadOnlyList<AgentGroupConditionResponse> Conditions);

public sealed record AgentGroupConditionResponse(Guid Id, string Parameter, string Regex);
public sealed record AgentGroupMemberResponse(Guid AgentId, string AgentName, string SourceKind);
public sealed record PreviewAgentGroupResponse(IReadOnlyList<AgentGroupMemberResponse> Agents);
/// <summary>
/// MatchedCount is a separate field, so nothing in the record ties it to Agents.Count.
/// </summary>
public sealed record RefreshAgentGroupResponse(int MatchedCount, IReadOnlyList<AgentGroupMemberResponse> Agents);
/// <summary>
/// Five properties carry explicit snake_case JSON names, and the rest follow the serializer's
/// configured naming. Port and every credential field are nullable, so the record itself requires
/// none of them.
/// </summary>
public sealed record AgentRemoteInstallRequestDto(
    string Host,
    int? Port,
    string Username,
    [property: System.Text.Json.Serialization.JsonPropertyName("auth_kind")] string AuthKind,
    [property: System.Text.Json.Serialization.JsonPropertyName("release_channel")] string? ReleaseChannel,
    string? Password,
    [property: System.Text.Json.Serialization.JsonPropertyName("private_key_pem")] string? PrivateKeyPem,
    [property: System.Text.Json.Serialization.JsonPropertyName("private_key_passphrase")] string? PrivateKeyPassphrase,
    [property: System.Text.Json.Serialization.JsonPropertyName("root_password")] string? RootPassword);
