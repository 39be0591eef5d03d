using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using AlreLio.Shared.Api;

namespace AlreLio.Data.Persistence.Dns;

/// <summary>Builds the summary and failure texts of operator audit rows.</summary>
public static class AuditSummarySanitizer
{
    /// <summary>Length of the operator_audit_log.failure_reason column.</summary>
    private const int MaxFailureReasonLength = 2048;

    /// <summary>
    /// Summaries are small digest records; they are stored as jsonb, so they are serialized with
    /// their source-generated type info.
    /// </summary>
    public static string SerializeSummary<T>(T summary, JsonTypeInfo<T> typeInfo) =>
        JsonSerializer.Serialize(summary, typeInfo);

    /// <summary>Operator-safe failure text (no infrastructure detail), cut to the column length.</summary>
    public static string SanitizeFailureMessage(string message)
    {
        var safe = ManagementApiErrors.SanitizeTaskError(message) ?? ManagementApiErrors.UnexpectedFailure;
        return safe.Length <= MaxFailureReasonLength ? safe : safe[..MaxFailureReasonLength];
    }
}
