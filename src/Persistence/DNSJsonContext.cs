/*
 * Declares a System.Text.Json source-generated serializer context that builds serialization
 * metadata at compile time for the domain, DNS record, provider, sync-apply and task payload types
 * in the attribute list. It also covers List<DNSRecordDraftItem> and List<string> when they are
 * serialized as the top-level value. Callers pass this context, or one of its generated type-info
 * properties, to JsonSerializer. A type that is not listed, and is not reached through a listed
 * type's members, gets no generated metadata here.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using AlreLio.Data.Persistence.Domain;

namespace AlreLio.Persistence
{
    // The camelCase policy applies to every type this context generates. For example, a property
    // named DomainId is written and read as "domainId". Changing the policy changes the JSON field
    // names of every payload, including payloads already stored.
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
    public partial class DNSJsonContext : JsonSerializerContext
    {
    }
}
