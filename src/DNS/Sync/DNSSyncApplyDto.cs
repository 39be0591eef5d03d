namespace AlreLio.DNS.Sync;

using AlreLio.Shared.Configuration;

/// <summary>Header plus decisions for Details CRUD.</summary>
public sealed record DNSSyncApplyDetailDto(DNSSyncApplyListItemDto Header, IReadOnlyList<DNSSyncApplyDecisionDetailDto> Decisions);

/// <summary>Single decision row used by <see cref="DNSSyncApplyDetailDto"/>.</summary>
public sealed record DNSSyncApplyDecisionDetailDto(
    Guid Id,
    Guid ProviderId,
    string RrsetName,
    string RrsetType,
    string ValueContent,
    DNSSyncDecisionChoice Choice,
    string PreImageDbValueJson,
    string PreImageObservedValueJson,
    Guid? IdDNSZoneApplyOp,
    DNSSyncProviderOutcomeState ProviderOutcomeState,
    string ProviderOutcomeMessage,
    DNSSyncAppliedDbChange AppliedDbChange,
    Guid? IdDNSRecord);

/// <summary>Identifiers returned after creating the ticket and the TaskQueueMain apply row.</summary>
public sealed record DNSSyncApplyTicketInsertResult(Guid ApplyId, Guid TrackingTaskId);
