using AlreLio.Shared.Configuration;

namespace AlreLio.DNS.Sync;

/// <summary>Request body for applying a DNS sync; <see cref="SnapshotId" /> must equal the domain’s current desired-state revision.</summary>
public sealed record DNSSyncApplyRequest(string SnapshotId, Guid? IdPredecessorDNSSyncApply,
    List<DNSSyncApplyDecisionRequest> Decisions, Guid? IdLinkedAlreLioTask = null);

/// <summary>Embedded value operation for a decision.</summary>
public sealed record DNSSyncApplyValueOpPayload(Guid OpId, string RrsetNameKey, string RrsetType, string Kind,
    string Content, int? TtlSeconds, bool RequiresDestructiveConfirmation, int? ProviderObservedTtlSeconds = null);

/// <summary>Single decision: one provider id plus its associated value op.</summary>
public sealed record DNSSyncApplyDecisionRequest(Guid ProviderId, DNSSyncDecisionChoice Choice,
    DNSSyncApplyValueOpPayload ValueOp);
