using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using AlreLio.Shared.Api;

namespace AlreLio.Data.Persistence.Dns;

/// <summary>
/// Builds the summary and failure texts stored on operator audit rows.
/// </summary>
public static class AuditSummarySanitizer
{
    /// <summary>
    /// Summaries are small digest records serialized through the source-generated context, so only
    /// their listed fields reach the audit row.
    /// </summary>
    public static string SerializeSummary<T>(T summary, JsonTypeInfo<T> typeInfo) =>
        JsonSerializer.Serialize(summary, typeInfo);

    /// <summary>
    /// Failure text is passed through the operator-safe filter; unsafe or blank text becomes the
    /// generic failure message.
    /// </summary>
    public static string SanitizeFailureMessage(string? message) =>
        ManagementApiErrors.SanitizeTaskError(message) ?? ManagementApiErrors.UnexpectedFailure;
}
