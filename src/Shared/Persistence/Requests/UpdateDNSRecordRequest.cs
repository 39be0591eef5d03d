using System.ComponentModel.DataAnnotations;

namespace AlreLio.Shared.Persistence.Requests;

/// <summary>
/// Body for PUT /api/v1/domains/{id}/dns-records/{recordId}.
/// This is a full replace (PUT semantics), not a partial update.
/// </summary>
public sealed record UpdateDNSRecordRequest(
    [property: Required, StringLength(253)]                           string Name,
    [property: Required, StringLength(10)]                            string RecordType,
    [property: Required, StringLength(65535)]                         string Content,
    [property: Range(0, int.MaxValue)]                                int?   TtlSeconds,
    [property: Range(0, ushort.MaxValue)]                             int?   Priority = null);
