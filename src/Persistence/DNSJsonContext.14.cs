/*
 * Registers the domain, DNS record, DNS provider, task-payload and sync-apply types with a
 * System.Text.Json source-generated serializer context, so their serialization metadata is
 * produced at compile time rather than through reflection. The class body is empty because the
 * source generator emits its members, and the options attribute applies camelCase property names
 * to every listed type.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlreLio.Persistence;

// Each attribute adds a root type, and types reached through its properties are covered as well;
// the two List entries let those lists be serialized directly as a top-level value. Under
// camelCase, a property named RecordId is written as recordId.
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
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
public partial class DNSJsonContext : JsonSerializerContext
{
}
