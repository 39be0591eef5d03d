/*
 * Builds a compile-time System.Text.Json serialization context for domain, DNS record, provider,
 * task and sync-apply payload types, so they are read and written without runtime reflection.
 * Callers hand this context, or its generated per-type properties, to JsonSerializer. A type must
 * be listed here, or be reachable from a listed type, to be handled through it.
 */
using System.Text.Json.Serialization;

namespace AlreLio.Persistence;

// The camel-case policy changes only JSON member names: a property such as ProviderId is written
// and matched as providerId, so stored payloads must keep that spelling. The class stays partial
// and empty because the source generator supplies its body.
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
public partial class DNSJsonContext : JsonSerializerContext
{
}
