/*
 * Immutable records for a DNS change run: a progress snapshot, a payload pairing draft changes
 * with that progress, and a launch result.
 */
using System.Text.Json;
using AlreLio.Shared.Configuration;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Persistence;

public sealed record DNSRecordExecutionProgress(
    int TotalChanges,
    int CompletedChanges,
    string CurrentAction,
    Guid? CurrentRecordId,
    DateTime UpdatedAtUtc);

/// <summary>
/// SyncApplyId and FailureDetails are nullable, so a payload can be built without either.
/// </summary>
public sealed record DNSRecordExecutionPayload(
    string DNSName,
    Guid DraftTaskId,
    string RequestedBy,
    DateTime RequestedAtUtc,
    List<DNSRecordDraftItem> Changes,
    DNSRecordExecutionProgress Progress,
    int PlannedSyncActions,
    Guid? SyncApplyId,
    string? FailureDetails);

public sealed record DNSRecordLaunchResult(
    Guid TaskId,
    int TotalChanges);
