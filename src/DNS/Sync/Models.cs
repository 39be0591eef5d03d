/*
 * Immutable records carry DNS sync data: the drift for each record set, which pairs catalogue
 * values from the database with values observed at the provider, the value operations proposed for
 * it, and summary rows for apply runs.
 */
using System;
using System.Collections.Generic;

namespace AlreLio.DNS.Sync;

public sealed record RrsetDriftDto(
    string RrsetName,
    string RrsetType,
    string RrsetNameKey,
    string Classification,
    IReadOnlyList<CatalogueValueSnapshotDto> DatabaseValues,
    IReadOnlyList<ObservedValueSnapshotDto> ProviderValues,
    IReadOnlyList<DNSSyncValueOpDto> ProposedValueOps);
public sealed record CatalogueValueSnapshotDto(Guid? RecordId, string Content, int? TtlSeconds);
public sealed record ObservedValueSnapshotDto(string Content, int? TtlSeconds);
/// <summary>
/// Each operation repeats RrsetNameKey and RrsetType, so it can be matched to its record set on its
/// own. ProviderObservedTtlSeconds defaults to null and may be left out.
/// </summary>
public sealed record DNSSyncValueOpDto(
    Guid OpId,
    string RrsetNameKey,
    string RrsetType,
    string Kind,
    string Content,
    int? TtlSeconds,
    bool RequiresDestructiveConfirmation,
    int? ProviderObservedTtlSeconds = null);

public sealed record DNSSyncApplyListItemDto(
    Guid ApplyId,
    DateTime CreatedAt,
    AlreLio.Shared.Configuration.SyncApplyState State,
    string? FailureReason,
    int DecisionCountRequested,
    int DecisionCountApplied,
    int ProviderOpCount);
