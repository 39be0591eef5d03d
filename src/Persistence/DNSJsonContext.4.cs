/*
 * Gives the domain, DNS record, provider task, sync-apply and rollback payload types compile-time
 * System.Text.Json metadata, so they can be serialized and deserialized without runtime
 * reflection. Callers pass the generated type info, such as
 * DNSJsonContext.Default.DNSRecordDraftPayload, to JsonSerializer.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using AlreLio.Shared.Persistence.Requests;
using AlreLio.Shared.PlanAndSchema;

namespace AlreLio.Persistence
{
    // The camelCase policy maps a property named RecordId to the JSON key recordId, in both
    // directions. Each attribute has the generator emit type info for that type and for types
    // reachable through its properties. The List<DNSRecordDraftItem> and List<string> entries let
    // a bare list be written or read as the root value. A type that is neither listed nor
    // reachable has no metadata in this context.
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(DomainRowRollbackDto))]
    [JsonSerializable(typeof(DomainCreatePayloadDto))]
    [JsonSerializable(typeof(DomainTaskDNSNameEmailPayload))]
    [JsonSerializable(typeof(DomainTaskDNSNamePayload))]
    [JsonSerializable(typeof(DNSRecordRollbackDto))]
    [JsonSerializable(typeof(DNSRecordCreatePayloadDto))]
    [JsonSerializable(typeof(DNSRecordDeletePayloadDto))]
    [JsonSerializable(typeof(DNSRecordDraftSnapshot))]
    [JsonSerializable(typeof(DNSRecordDraftItem))]
    [JsonSerializable(typeof(DNSRecordDraftPayload))]
    [JsonSerializable(typeof(DNSRecordCommitPlanItem))]
    [JsonSerializable(typeof(DNSRecordCommitPlanPayload))]
    [JsonSerializable(typeof(DNSRecordExecutionProgress))]
    [JsonSerializable(typeof(DNSRecordExecutionPayload))]
    [JsonSerializable(typeof(DNSRecordLaunchResult))]
    [JsonSerializable(typeof(DNSProviderLinkTaskPayload))]
    [JsonSerializable(typeof(DNSProviderUpdateTaskPayload))]
    [JsonSerializable(typeof(IdDNSProviderTaskPayload))]
    [JsonSerializable(typeof(DNSProviderCreateTaskPayload))]
    [JsonSerializable(typeof(TaskRollbackResultPayload))]
    [JsonSerializable(typeof(DNSSyncApplyTrackingAcceptedPayload))]
    [JsonSerializable(typeof(DNSSyncApplyTrackingCommitPayload))]
    [JsonSerializable(typeof(DNSSyncPreImageDbRecordState))]
    [JsonSerializable(typeof(DNSSyncPreImageObservedState))]
    [JsonSerializable(typeof(DNSZoneApplyObservedPre))]
    [JsonSerializable(typeof(DNSAxfrPollTaskPayload))]
    [JsonSerializable(typeof(DNSProviderRefreshAllResponse))]
    [JsonSerializable(typeof(DNSProviderRefreshResultResponse))]
    [JsonSerializable(typeof(SyncApplyCommitRequestSummary))]
    [JsonSerializable(typeof(SyncApplyCommitResponseSummary))]
    [JsonSerializable(typeof(SyncApplyCommitFailedRequestSummary))]
    [JsonSerializable(typeof(SyncApplyRolloutSummary))]
    [JsonSerializable(typeof(SyncApplyOrphanRequestSummary))]
    [JsonSerializable(typeof(List<DNSRecordDraftItem>))]
    [JsonSerializable(typeof(List<string>))]
    public partial class DNSJsonContext : JsonSerializerContext;
}
