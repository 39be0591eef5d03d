/*
 * Declares a compile-time System.Text.Json serialization context for the DNS, domain, task and
 * sync-apply payload types. It lets callers serialize and deserialize them through generated
 * metadata instead of runtime reflection.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using AlreLio.Persistence;

namespace AlreLio.Persistence;

// The source generator completes this partial class with type metadata for each listed type and
// the types reachable through their members. A type that is neither listed nor reachable has no
// metadata here. Top-level lists need their own entries, as the two List types show. CamelCase
// maps a property such as RecordId to the key "recordId". Renaming a property therefore changes
// its key, so JSON already written under the old name will no longer bind to it.
[JsonSerializable(typeof(DomainRowRollbackDto))]
[JsonSerializable(typeof(DomainCreatePayloadDto))]
[JsonSerializable(typeof(DomainTaskDNSNameEmailPayload))]
[JsonSerializable(typeof(DomainTaskDNSNamePayload))]
[JsonSerializable(typeof(DNSRecordRollbackDto))]
[JsonSerializable(typeof(DNSRecordCreatePayloadDto))]
[JsonSerializable(typeof(DNSRecordDeletePayloadDto))]
[JsonSerializable(typeof(List<DNSRecordDraftItem>))]
[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(DNSRecordDraftItem))]
[JsonSerializable(typeof(DNSRecordDraftSnapshot))]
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
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
public partial class DNSJsonContext : JsonSerializerContext
{
}
