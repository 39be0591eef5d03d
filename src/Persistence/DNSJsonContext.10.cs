/*
 * Declares a System.Text.Json source-generated serializer context that provides serialization
 * metadata for task payloads, rollback snapshots, DNS record draft and commit-plan data, provider
 * refresh responses and sync-apply summaries. Code that reads or writes these types passes this
 * context, or one of its generated type-info properties, to JsonSerializer.
 */
using System.Text.Json.Serialization;
using Data.Entities.MariaDB;
using Models.Certificate;
using Models.DeployRecords;
using Models.Domain;
using Models.Events;
using AlreLio.CertDashboard.RenewService;
using AlreLio.AgentGateway;

namespace AlreLio.Persistence;

// The camel-case policy sets the JSON property names, so a property named DomainId is written and
// read as "domainId". Only the types listed here, and the types reachable from their properties,
// get generated metadata. List<DNSRecordDraftItem> and List<string> are listed on their own so
// each can be serialized as a top-level value.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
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
