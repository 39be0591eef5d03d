using System.Text.Json.Serialization;
using AlreLio.Api.Endpoints.Management;

namespace AlreLio.Persistence;

/// <summary>
/// These task types carry change-set payloads and are stored on task rows, so the strings must stay
/// stable.
/// </summary>
public static class DNSRecordChangeSetTaskTypes
{
    public const string Draft = "dns_record.change_set.draft";
    public const string Execute = "dns_record.change_set.execute";
}

/// <summary>
/// Serialized through a custom converter, so the JSON form comes from that converter rather than
/// the default enum handling.
/// </summary>
[JsonConverter(typeof(DNSRecordDraftActionJsonConverter))]
public enum DNSRecordDraftAction
{
    Create,
    Update,
    Delete,
    /// <summary>
    /// Import takes an externally observed record under alrelio management, alongside create,
    /// update and delete.
    /// </summary>
    Import,
}

/// <summary>
/// Operator-chosen disposition for one <see cref="DNSRecordDraftRow"/> against the zone's
/// cached external reality (<c>dns_observed_records</c>) — the per-file confirmation inventory.
/// Defaults are kind-aware (see the per-file confirmation workspace contract): canonical records,
/// configured WorkItems, and alrelio delete tombstones default to <see cref="Add"/>;
/// conflicting imports, no-prior-state deletes, and Create-overlaps default to
/// <see cref="NoChange"/>; otherwise <see cref="Import"/>.
/// </summary>
[JsonConverter(typeof(DNSRecordCommitPlanActionJsonConverter))]
public enum DNSRecordCommitPlanAction
{
    /// <summary>
    /// Enum order sets the numeric values; appending new members keeps existing numeric values
    /// unchanged.
    /// </summary>
    Add,
    Delete,
    Import,
    NoChange,
}

/// <summary>
/// Stages record changes per zone as a draft; nothing reaches providers until a launch runs a
/// change-set task.
/// </summary>
public interface IDNSRecordChangeSetService
{
    /// <summary>
    /// Returns records with staged changes applied on top of stored state.
    /// </summary>
    Task<IReadOnlyList<DNSRecordResponse>> ListEffectiveAsync(
        string DNSName,
        CancellationToken ct = default);

    /// <summary>
    /// Returns null when the record is not in the zone's effective set.
    /// </summary>
    Task<DNSRecordResponse?> FindEffectiveAsync(
        string DNSName,
        Guid recordId,
        CancellationToken ct = default);

    Task<IReadOnlyList<DNSRecordProviderObservationResponse>> ListProviderObservationsAsync(
        string DNSName,
        Guid recordId,
        CancellationToken ct = default);

    Task<IReadOnlyList<DNSProviderComparisonProviderResponse>> ListProviderComparisonAsync(
        string DNSName,
        Guid recordId,
        CancellationToken ct = default);

    Task<DNSRecordResponse> StageCreateAsync(
        string DNSName,
        AlreLio.Shared.Persistence.Requests.CreateDNSRecordRequest request,
        string requestedBy,
        CancellationToken ct = default);

    Task<DNSRecordResponse> StageUpdateAsync(
        string DNSName,
        Guid recordId,
        AlreLio.Shared.Persistence.Requests.UpdateDNSRecordRequest request,
        string requestedBy,
        CancellationToken ct = default);

    Task StageDeleteAsync(
        string DNSName,
        Guid recordId,
        string requestedBy,
        CancellationToken ct = default);

    /// <summary>
    /// Turns an externally observed record into a managed record through the same staging path.
    /// </summary>
    Task<DNSRecordResponse> PromoteExternalRecordAsync(
        string DNSName,
        Guid recordId,
        string requestedBy,
        CancellationToken ct = default);

    Task<DNSRecordDraftPayload> GetDraftAsync(
        string DNSName,
        CancellationToken ct = default);

    /// <summary>
    /// Builds the per-record plan against the cached observed records and uses their kind-aware
    /// default dispositions.
    /// </summary>
    Task<DNSRecordCommitPlanPayload> ComputeCommitPlanAsync(
        string DNSName,
        CancellationToken ct = default);

    /// <summary>
    /// The correlation id is passed through so the launched change-set task can be tied to the
    /// request that started it.
    /// </summary>
    Task<DNSRecordLaunchResult> LaunchAsync(
        string DNSName,
        string requestedBy,
        string correlationId,
        CancellationToken ct = default);

    /// <summary>
    /// Resolves a Draft/Execute change-set task by id, scoped to <paramref name="DNSName"/>.
    /// Returns <c>null</c> when the task doesn't exist or its payload registry doesn't match
    /// the zone. Callers route the result through
    /// <c>ProtocolResultExtensions.ToOperationResult</c> to surface the standard Created/Accepted
    /// envelope on HTTP and Ok/Commit on the protocol side.
    /// </summary>
    Task<AlreLio.Shared.Persistence.Catalogue.AlreLioTaskEntity?> FindExecutionTaskAsync(
        string DNSName,
        Guid taskId,
        CancellationToken ct = default);

    /// <summary>
    /// Returns false when no pending change-set task was found to run.
    /// </summary>
    Task<bool> TryExecuteNextPendingTaskAsync(CancellationToken ct = default);

    /// <inheritdoc cref="TryExecuteNextPendingTaskAsync"/>
    bool TryExecuteNextPendingTask(CancellationToken ct = default);
}
