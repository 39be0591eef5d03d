/*
 * Undoes finished domain and DNS record tasks by mapping each task type to an inverse call on the
 * domain or DNS record mutation service. Deletes are undone by restoring the stored previous-state
 * JSON, updates by reapplying a snapshot from it, and creates by deleting the item named in the
 * original create payload. TaskTrackingService calls SupportsRollback before ExecuteRollbackAsync,
 * and ExecuteRollbackAsync relies on that: it reads the JSON without rechecking it and throws for
 * any type that has no branch.
 */
using System.Text.Json;
using AlreLio.Persistence;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Data.Persistence.Domain;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Requests;

namespace AlreLio.Data.Persistence.Dns;

internal sealed class TaskRollbackExecutor(
    ICatalogueDomainMutationService domains,
    ICatalogueDNSRecordMutationService DNSRecords) : ITaskRollbackRegistry
{
    public bool SupportsRollback(AlreLioTaskEntity task)
    {
        // Completed tasks pass this gate for every type, while Draft tasks pass only when their
        // type starts with "dns_record.", so a draft "domain.update" returns false here.
        if (task.Status != AlreLioTaskStatus.Completed &&
            !(task.Status == AlreLioTaskStatus.Draft && task.TaskType.StartsWith("dns_record.", StringComparison.Ordinal)))
            return false;

        // Deletes and updates only need non-blank previous-state JSON, which is not parsed at this
        // point. Creates need a payload that deserializes without a JsonException. Certificate
        // types and unknown types can never be rolled back.
        return task.TaskType switch
        {
            "domain.delete" => !string.IsNullOrWhiteSpace(task.PreviousStateJson),
            "domain.update" => !string.IsNullOrWhiteSpace(task.PreviousStateJson),
            "domain.create" => ParseDomainCreatePayload(task.PayloadJson) is not null,
            "dns_record.delete" => !string.IsNullOrWhiteSpace(task.PreviousStateJson),
            "dns_record.update" => !string.IsNullOrWhiteSpace(task.PreviousStateJson),
            "dns_record.create" => ParseDNSRecordCreatePayload(task.PayloadJson) is not null,
            "certificate.renew.auto" => false,
            "certificate.issue" => false,
            "certificate.revoke" => false,
            _ => false
        };
    }

    /// <summary>
    /// Each case returns after its inverse call, so leaving the switch means no case matched the
    /// type.
    /// </summary>
    public async Task ExecuteRollbackAsync(AlreLioTaskEntity completedTask, CancellationToken ct)
    {
        switch (completedTask.TaskType)
        {
            case "domain.delete":
                await domains.RestoreDomainRowFromRollbackJsonAsync(completedTask.PreviousStateJson, ct).ConfigureAwait(false);
                return;
            case "domain.update":
            {
                // The snapshot supplies the domain name and the email to write back. A JSON
                // literal null deserializes to null and is rejected below.
                var snapshot = JsonSerializer.Deserialize(
                    completedTask.PreviousStateJson!,
                    DNSJsonContext.Default.DomainRowRollbackDto);
                if (snapshot is null)
                    throw new InvalidOperationException("Invalid previous state payload for domain.update rollback.");
                await domains.UpdateAsync(snapshot.DNSName, new UpdateDomainRequest(snapshot.Email), ct)
                    .ConfigureAwait(false);
                return;
            }
            case "domain.create":
            {
                var createPayload = ParseDomainCreatePayload(completedTask.PayloadJson);
                if (createPayload is null)
                    throw new InvalidOperationException("Invalid payload for domain.create rollback.");
                await domains.DeleteAsync(createPayload.DNSName, ct).ConfigureAwait(false);
                return;
            }
            case "dns_record.delete":
                await DNSRecords.RestoreDeletedRecordFromRollbackJsonAsync(
                        completedTask.PreviousStateJson, ct)
                    .ConfigureAwait(false);
                return;
            case "dns_record.update":
            {
                var snapshot = JsonSerializer.Deserialize(
                    completedTask.PreviousStateJson!,
                    DNSJsonContext.Default.DNSRecordRollbackDto);
                if (snapshot is null)
                    throw new InvalidOperationException("Invalid previous state payload for dns_record.update rollback.");
                // The match ignores case, so "user" and "USER" both give User, and any other text,
                // including an unrecognised value, gives External.
                var origin = snapshot.Origin.Equals("user", StringComparison.OrdinalIgnoreCase)
                    ? DNSRecordOrigin.User
                    : DNSRecordOrigin.External;
                await DNSRecords.ApplyRecordStateAsync(
                        snapshot.DNSName,
                        snapshot.Id,
                        snapshot.Name,
                        snapshot.RecordType,
                        snapshot.Content,
                        snapshot.Priority,
                        snapshot.TtlSeconds,
                        origin,
                        snapshot.IdDNSProvider,
                        ct)
                    .ConfigureAwait(false);
                return;
            }
            case "dns_record.create":
            {
                var createPayload = ParseDNSRecordCreatePayload(completedTask.PayloadJson);
                if (createPayload is null)
                    throw new InvalidOperationException("Invalid payload for dns_record.create rollback.");
                // The record id stored in the create payload picks the record to delete within
                // that DNS name.
                await DNSRecords.DeleteAsync(createPayload.DNSName, createPayload.RecordId, ct)
                    .ConfigureAwait(false);
                return;
            }
        }

        // Reached for types with no case, including the certificate types, which SupportsRollback
        // already refuses.
        throw new InvalidOperationException(
            $"Rollback is not implemented for task type \"{completedTask.TaskType}\".");
    }

    /// <summary>
    /// Malformed JSON yields null so that SupportsRollback can answer false instead of throwing,
    /// while ExecuteRollbackAsync turns the same null into an InvalidOperationException.
    /// </summary>
    private static DomainCreatePayloadDto? ParseDomainCreatePayload(string? json)
    {
        try
        {
            return JsonSerializer.Deserialize(json!, DNSJsonContext.Default.DomainCreatePayloadDto);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Same contract as ParseDomainCreatePayload, applied to the DNS record create payload.
    /// </summary>
    private static DNSRecordCreatePayloadDto? ParseDNSRecordCreatePayload(string? json)
    {
        try
        {
            return JsonSerializer.Deserialize(json!, DNSJsonContext.Default.DNSRecordCreatePayloadDto);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
