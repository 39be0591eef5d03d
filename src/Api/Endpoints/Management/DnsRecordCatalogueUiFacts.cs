/*
 * Two enums that System.Text.Json reads and writes through their own converters: a record's
 * catalogue sync state, and the kind of pending push.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Api.Endpoints.Management;

[JsonConverter(typeof(DNSRecordCatalogueSyncStateJsonConverter))]
public enum DNSRecordCatalogueSyncState
{
    Pending,
    FullSync,
    Mismatch,
    PartialSync,
    Missing,
    Observed,
    NotApplicable,
}

[JsonConverter(typeof(DNSRecordPendingPushKindJsonConverter))]
public enum DNSRecordPendingPushKind
{
    None,
    Create,
    Update,
    Delete,
}
