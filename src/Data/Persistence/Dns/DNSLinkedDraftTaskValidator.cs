/*
 * Checks an optional linked task before a DNS sync apply and throws
 * DNSSyncApplyValidationException, carrying a short code, at the first failed check. The checks
 * run in order: the task exists, it is in Draft, its type starts with "dns_record.", and then a
 * type-specific payload check. For create and delete, the payload's zone name is compared
 * case-insensitively with DNSName. For update, the referenced record is looked up in the database
 * instead.
 */
using System.Text.Json;
using AlreLio.DNS.Sync;
using AlreLio.Persistence;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Dns;

/// <summary>
/// Validates an optional link to a alrelio Draft task before a DNS sync apply.
/// </summary>
internal static class DNSLinkedDraftTaskValidator
{
    /// <summary>
    /// DNSName is only used by the create and delete branches, and domainId only by the update
    /// branch.
    /// </summary>
    public static async Task ValidateAsync(
        AlreLioDbContext db,
        Guid? linkedTaskId,
        string DNSName,
        Guid domainId,
        CancellationToken ct)
    {
        // A null or empty Guid means no link, so the method returns without touching the database.
        if (linkedTaskId is null || linkedTaskId.Value == Guid.Empty)
            return;

        var task = await db.Tasks.FirstOrDefaultAsync(t => t.Id == linkedTaskId.Value, ct).ConfigureAwait(false);
        if (task is null)
            throw new DNSSyncApplyValidationException("LinkedTaskNotFound", "The linked alrelio task was not found.");

        if (task.Status != AlreLioTaskStatus.Draft)
            throw new DNSSyncApplyValidationException("LinkedTaskNotDraft", "The linked task must be in Draft state.");

        // This ordinal prefix test lets any "dns_record.*" type through, but types other than the
        // three handled below still fail at the default case.
        if (!task.TaskType.StartsWith("dns_record.", StringComparison.Ordinal))
            throw new DNSSyncApplyValidationException("LinkedTaskType", "The linked task must be a dns_record catalogue mutation.");

        var payload = task.PayloadJson ?? string.Empty;
        switch (task.TaskType)
        {
            case "dns_record.create":
            {
                var dto = JsonSerializer.Deserialize(payload, DNSJsonContext.Default.DNSRecordCreatePayloadDto);
                if (dto is null || !string.Equals(dto.DNSName, DNSName, StringComparison.OrdinalIgnoreCase))
                    throw new DNSSyncApplyValidationException("LinkedTaskDomainMismatch", "The linked task does not belong to this DNS zone.");
                break;
            }

            case "dns_record.delete":
            {
                // Substituting "{}" for an empty payload makes a missing payload fail the DNSName
                // property check with a validation error.
                using var doc = JsonDocument.Parse(string.IsNullOrEmpty(payload) ? "{}" : payload);
                var root = doc.RootElement;
                // The property name lookup is case-sensitive, and a JSON null value fails the
                // pattern, so it counts as a mismatch.
                if (!root.TryGetProperty("DNSName", out var v) || v.GetString() is not { } zone
                    || !string.Equals(zone, DNSName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new DNSSyncApplyValidationException("LinkedTaskDomainMismatch", "The linked task does not belong to this DNS zone.");
                }

                break;
            }

            case "dns_record.update":
            {
                using var doc = JsonDocument.Parse(string.IsNullOrEmpty(payload) ? "{}" : payload);
                var root = doc.RootElement;
                if (!root.TryGetProperty("id", out var idEl))
                    throw new DNSSyncApplyValidationException("LinkedTaskPayload", "The linked dns_record.update task payload is missing record id.");

                var rid = idEl.GetGuid();
                // The record must belong to this domain and must not be soft-deleted; AsNoTracking
                // suits this read-only existence check.
                var okZone = await db.DNSRecords.AsNoTracking()
                    .AnyAsync(r => r.Id == rid && r.IdDNSDomain == domainId && r.DeletedAt == null, ct).ConfigureAwait(false);
                if (!okZone)
                    throw new DNSSyncApplyValidationException("LinkedTaskDomainMismatch", "The linked task does not belong to this DNS zone.");
                break;
            }

            default:
                // This case is reached by dns_record types other than create, delete and update.
                throw new DNSSyncApplyValidationException("LinkedTaskType", $"Unsupported linked task type \"{task.TaskType}\".");
        }
    }
}
