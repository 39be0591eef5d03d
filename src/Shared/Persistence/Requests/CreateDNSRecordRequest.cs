using System.ComponentModel.DataAnnotations;

namespace AlreLio.Shared.Persistence.Requests;

/// <summary>
/// Body for POST /api/v1/domains/{id}/dns-records.
/// The server resolves IdDNSDomain from the path;
/// the client never has to know the internal Guid.
/// </summary>
public sealed record CreateDNSRecordRequest(
    [property: Required, StringLength(253)]                           string Name,
    [property: Required, StringLength(10)]                            string RecordType,
    [property: Required, StringLength(65535)]                         string Content,
    [property: Range(0, int.MaxValue)]                                int?   TtlSeconds,
    [property: Range(0, ushort.MaxValue)]                             int?   Priority = null);
