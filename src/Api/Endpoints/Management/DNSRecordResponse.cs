namespace AlreLio.Api.Endpoints.Management;

using System;
using AlreLio.Shared.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;

/// <summary>
/// One zone row with optional scope
/// (`global` / `cluster` / `agent` / `site`), non-zone **domain** host, and merged sync metadata; preferred
/// response shape when **Agents** is present. **Scope** remains serialized as
/// OpenBao <see cref="DNSScope.Value" /> strings. Supplements **`originGroupKey`** and
/// **`mergedFromProviders`** for multi-origin dedupe on the server.
/// </summary>
public sealed record DNSRecordResponse(
  Guid Id,
  string Host,
  string Type,
  string Value,
  int? Priority,
  int? Ttl,
  DNSRecordOrigin Origin,
  string ZoneName,
  DNSRecordPendingPushKind PendingPushKind,
  DNSRecordCatalogueSyncState CatalogueSyncState,
  string RegistrarProviderName = null)
{
  /// <summary>
  /// Scope has a getter only and is fixed to DNSScope.Zone. Because there is no init accessor, an
  /// object initializer cannot set it, so every instance reports the zone scope.
  /// </summary>
  public string Scope { get;} = DNSScope.Zone;

  /// <summary>
  /// Provider and the sync fields that follow are init-only extras outside the positional
  /// constructor. Each is null unless the caller sets it in an initializer, so consumers must
  /// handle null for all of them.
  /// </summary>
  public string Provider { get; init; }

  public Guid? ProviderId { get; init; }

  /// <summary>
  /// The value is nullable and stays null when no sync has been recorded for the row.
  /// </summary>
  public DateTimeOffset? LastSyncAtUtc { get; init; }

  public string LastSyncError { get; init; }

  /// <summary>
  /// This is a three-state flag. Null means no sync outcome is known, which is different from
  /// false, a sync that failed.
  /// </summary>
  public bool? LastSyncSucceeded { get; init; }
  
  /// <summary>
  /// The value holds the names of the providers a merged row came from. It is null when the row was
  /// not merged.
  /// </summary>
  public string MergedProviderNames { get; init; }

  /// <summary>
  /// DNS host label in zone: <c>@</c> (apex), a label such as <c>www</c>, or — when
  /// <see cref="Origin" /> is <c>domain</c> — a Domains-row name that is not a plain zone host (e.g. <c>mail.api.anything.net</c>).
  /// </summary>
  public string Host { get; init; } = Host;

  /// <summary>
  /// In no-push mode, this indicates the catalogue row is ahead of the last backend snapshot (or was removed).
  /// Unknown until hydration from the database or provider has completed in deferred mode.
  /// </summary>
  public DNSRecordPendingPushKind PendingPushKind { get; init; } = PendingPushKind;

  /// <summary>
  /// Redeclaring this property with an init accessor and an initializer from the positional
  /// parameter lets a with-expression replace the state while the constructor still sets it.
  /// </summary>
  public DNSRecordCatalogueSyncState CatalogueSyncState { get; init; } = CatalogueSyncState;
}

/// <summary>
/// ProviderId and Name may both be absent. Name defaults to null when it is omitted.
/// </summary>
public sealed record DNSRecordProviderSourceResponse(
  Guid? ProviderId,
  string ServerAddress,
  string Name = null);

/// <summary>
/// Classifies the row in both server-cache and deferred-hydration flows. <see cref="HydratedFromProvider" /> is the
/// **success** outcome when a provider returned an authoritative answer. It may mean the provider currently has this rule,
/// or matches no usable row from that query. If the provider cannot be queried, <see cref="Unknown" /> is the fallback
/// until a later, successful comparison. While a <see cref="DNSRecordPendingPushKind" /> change is pending, the provider set is
/// re-queried; if there is still no usable row, the entry becomes <see cref="Unknown" />. In deferred hydration on
/// <see cref="NotInSync" />, that is <see cref="HydratedFromProvider" />, not <see cref="Unknown" />; use <see cref="Unknown" /> only
/// when the provider call fails or is not executed for that row.
/// </summary>
public enum DNSRecordCatalogueSyncState : byte
{
  /// <summary>
  /// Zero is the default value of the enum, so an uninitialized field reads as Synced.
  /// </summary>
  Synced = 0,
  /// <summary>
  /// The numeric values are what goes over the wire, so reordering or renumbering these members
  /// changes what clients see.
  /// </summary>
  NotInSync = 1,
  /// <summary>Authoritative: the provider was read successfully and now reports this row (or nothing usable for it).</summary>
  HydratedFromProvider = 2,
  /// <summary>No successful provider answer, or this row is excluded from how it is classified (variable domains, provider unreachable at resolve time, a failed resolve, etc.).</summary>
  Unknown = 3
}

/// <summary>
/// The byte backing allows values up to 255. Because the numbers are what gets serialized, existing
/// values must stay fixed when members are added.
/// </summary>
public enum DNSRecordPendingPushKind : byte
{
  /// <summary>
  /// Zero is the default, so a field that is never set means no change is pending.
  /// </summary>
  None = 0,
  PendingAdd = 1,
  PendingRename = 2,
  PendingValueChange = 3,
  PendingTtlChange = 4,
  PendingRemove = 5
}
