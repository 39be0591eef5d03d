using AlreLio.Persistence;
using AlreLio.Shared.Dtos;
using AlreLio.Shared.Models;
using System.Text.Json.Serialization;

namespace AlreLio.Persistence;

/// <summary>
/// Provides the System.Text.Json source-generated
/// JSON serialization metadata for the DNS AlreLio persistence layer.
/// </summary>
/// <remarks>
/// <para>
/// Lists the closed payload types that are deserialized from or serialized to task history JSON.
/// The generator emits metadata for each listed root and its reachable member types.
/// </para>
/// </remarks>
/// <seealso href="https://learn.microsoft.com/en-us/dotnet/standard/serialization/system-text-json/source-generation" />
[JsonSourceGenerationOptions( 
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase
    )]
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
