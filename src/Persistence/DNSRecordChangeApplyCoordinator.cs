/*
 * Immutable record types describing a DNS commit plan: per-provider items with an action, record
 * fields and origin, grouped into a payload.
 */
using System.Text.Json;
using AlreLio.Shared.Configuration;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Persistence;

public sealed record DNSRecordCommitPlanItem(
    Guid ProviderId,
    DNSRecordCommitPlanAction Action,
    Guid? RecordId,
    string Name,
    string RecordType,
    string Content,
    int? TtlSeconds,
    DNSRecordOrigin Origin,
    int? Priority = null);

/// <summary>
/// ExecutableActions is stored beside Items, not computed from them here.
/// </summary>
public sealed record DNSRecordCommitPlanPayload(
    string DNSName,
    int ExecutableActions,
    List<DNSRecordCommitPlanItem> Items,
    DateTime UpdatedAtUtc);
