/*
 * Turns exception and agent-task error text into strings that can be returned by the management
 * API or stored. Every public mapper first calls IsOperatorSafeMessage, which rejects null or
 * blank text, text over 512 characters, and text naming database, stack-trace, deletion or
 * exception details. Rejected text is replaced by a fixed fallback string chosen by the mapper.
 * MapInvalidOperation and MapArgument also screen product and licensing terms through
 * ContainsProductForbiddenDetail, and MapInvalidOperation rewrites "not found" messages.
 * MapIssuanceFailure checks for JWS before the safety check, so those failures always get the same
 * guidance text.
 */
namespace AlreLio.Shared.Api;

/// <summary>Map thrown exceptions to operator-safe management API messages.</summary>
public static class ManagementApiErrors
{
    /// <summary>
    /// Fallback used by MapInvalidOperation, MapArgument and SanitizeTaskError when a message fails
    /// their checks.
    /// </summary>
    public const string UnexpectedFailure = "The operation could not be completed. Try again or contact support.";
    /// <summary>
    /// Returned by MapRekeyConflict when the message fails IsOperatorSafeMessage.
    /// </summary>
    public const string RekeyCouldNotStart = "Re-key could not be completed. Try again or contact support.";
    /// <summary>
    /// Returned by MapIssuanceFailure for blank input or input that fails IsOperatorSafeMessage.
    /// </summary>
    public const string RenewalCouldNotComplete = "Certificate renewal could not be completed. Try again or contact support.";
    public const string AtlasMetricsUnavailable = "Reachability metrics are not available right now. Try again or contact support.";

    /// <summary>Classify <see cref="InvalidOperationException"/> messages without leaking stack traces.</summary>
    public static string MapInvalidOperation(string message)
    {
        // The safety check runs before the "not found" rules, so "Npgsql: row not found" yields
        // UnexpectedFailure rather than the not-found text.
        if (!IsOperatorSafeMessage(message))
            return UnexpectedFailure;
        // Exact, case-sensitive matches: the agent message passes unchanged, while the policy and
        // grant messages are reworded to start with "The".
        if (message.Equals("Agent was not found.", StringComparison.Ordinal))
            return message;
        if (message.Equals("Certificate policy was not found.", StringComparison.Ordinal))
            return "The certificate policy was not found.";
        if (message.Equals("Policy grant was not found.", StringComparison.Ordinal))
            return "The policy grant was not found.";
        // Any other "not found" text, in any case, collapses to one generic sentence, e.g. "Host
        // 42 not found" drops the id.
        if (message.Contains("not found", StringComparison.OrdinalIgnoreCase))
            return "The requested resource was not found.";
        // Whatever is left passes verbatim unless it names a product term.
        if (IsCuratedInvalidOperationMessage(message))
            return message;
        return UnexpectedFailure;
    }

    /// <summary>Classify <see cref="ArgumentException"/> messages for HTTP 400 responses.</summary>
    public static string MapArgument(string message)
    {
        // Both checks must pass, and the message is returned untrimmed, unlike the issuance and
        // task mappers.
        if (!IsOperatorSafeMessage(message) || !IsCuratedArgumentMessage(message))
            return UnexpectedFailure;
        return message;
    }

    /// <summary>Map issuance task failures (including CA profile and ACME JWS errors).</summary>
    public static string MapIssuanceFailure(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return RenewalCouldNotComplete;
        // This runs before the safety check, so a JWS message longer than 512 characters, or one
        // mentioning an exception, still gets the guidance text.
        if (message.Contains("JWS", StringComparison.OrdinalIgnoreCase)
            || message.Contains("validate JWS", StringComparison.OrdinalIgnoreCase))
        {
            return "Certificate authority rejected the issuance request (ACME signature validation failed). "
                + "Check CA profile configuration and system clock, then retry issuance.";
        }
        if (!IsOperatorSafeMessage(message))
            return RenewalCouldNotComplete;
        // Surrounding whitespace is removed from the message before it is returned.
        return message.Trim();
    }

    /// <summary>Map re-key start conflicts without exposing infrastructure details.</summary>
    public static string MapRekeyConflict(string message)
    {
        // Only the infrastructure screen applies here; product terms are not screened, unlike in
        // MapInvalidOperation.
        if (!IsOperatorSafeMessage(message))
            return RekeyCouldNotStart;
        return message;
    }

    /// <summary>Sanitize agent task error strings before reconcile storage or HTTP responses.</summary>
    public static string? SanitizeTaskError(string? message)
    {
        // Null input returns UnexpectedFailure, so despite the nullable return type the result is
        // never null.
        if (!IsOperatorSafeMessage(message))
            return UnexpectedFailure;
        // The null-forgiving operator holds because IsOperatorSafeMessage returned false for null.
        return message!.Trim();
    }

    /// <summary>Agent local issue denial from <c>POST /api/v1/issue</c> or <c>/rekey</c>.</summary>
    public static string MapAgentLocalIssueDenial(string? message)
    {
        // The fallback is a specific denial sentence rather than UnexpectedFailure.
        if (!IsOperatorSafeMessage(message))
            return "Issuance was denied because the agent could not prepare a client-supplied key on this host.";
        return message!.Trim();
    }

    /// <summary>
    /// This check and IsCuratedArgumentMessage apply the same product-term test, so they must be
    /// changed separately to give the two mappers different rules.
    /// </summary>
    private static bool IsCuratedInvalidOperationMessage(string message)
        => !ContainsProductForbiddenDetail(message);

    private static bool IsCuratedArgumentMessage(string message)
        => !ContainsProductForbiddenDetail(message);

    /// <summary>
    /// Case-insensitive substring test; the leading space in " signing keys" means it matches
    /// "rotated signing keys" but not text that begins with "signing keys".
    /// </summary>
    private static bool ContainsProductForbiddenDetail(string message)
        => message.Contains("AuthBaseUrl", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Aurora.Licensing", StringComparison.OrdinalIgnoreCase)
            || message.Contains("ClientSDK", StringComparison.OrdinalIgnoreCase)
            || message.Contains("bindEnvelopeJson", StringComparison.OrdinalIgnoreCase)
            || message.Contains("licenseAssertion", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Signed response", StringComparison.OrdinalIgnoreCase)
            || message.Contains(" signing keys", StringComparison.OrdinalIgnoreCase)
            || message.Contains("JSON:", StringComparison.OrdinalIgnoreCase)
            || message.Contains("JsonException", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Internal, so other code in the same assembly can reuse the same screen.
    /// </summary>
    internal static bool IsOperatorSafeMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;
        // The limit counts UTF-16 code units: 512 passes and 513 is rejected.
        if (message.Length > 512)
            return false;
        return !ContainsInfrastructureDetail(message);
    }

    /// <summary>
    /// The case-insensitive "exception" entry matches any wording such as "An exception occurred";
    /// the " at Microsoft." and " at System." entries are case-sensitive so that they match
    /// stack-frame lines.
    /// </summary>
    private static bool ContainsInfrastructureDetail(string message)
        => message.Contains("LINQ", StringComparison.OrdinalIgnoreCase)
            || message.Contains("DbSet", StringComparison.OrdinalIgnoreCase)
            || message.Contains("could not be translated", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Translation of method", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Npgsql", StringComparison.OrdinalIgnoreCase)
            || message.Contains("PostgreSQL", StringComparison.OrdinalIgnoreCase)
            || message.Contains("SqlState", StringComparison.OrdinalIgnoreCase)
            || message.Contains("innerexception", StringComparison.OrdinalIgnoreCase)
            || message.Contains("inner exception", StringComparison.OrdinalIgnoreCase)
            || message.Contains("exception", StringComparison.OrdinalIgnoreCase)
            || message.Contains(" at Microsoft.", StringComparison.Ordinal)
            || message.Contains(" at System.", StringComparison.Ordinal)
            || message.Contains("stack trace", StringComparison.OrdinalIgnoreCase)
            || message.Contains("soft-delete", StringComparison.OrdinalIgnoreCase)
            || message.Contains("soft delete", StringComparison.OrdinalIgnoreCase)
            || message.Contains("hard-delete", StringComparison.OrdinalIgnoreCase)
            || message.Contains("hard delete", StringComparison.OrdinalIgnoreCase)
            || message.Contains("deleted_at", StringComparison.OrdinalIgnoreCase)
            || message.Contains("tombstone", StringComparison.OrdinalIgnoreCase)
            || ContainsCommonExceptionTypeName(message);

    /// <summary>
    /// These type names are matched case-sensitively.
    /// </summary>
    private static bool ContainsCommonExceptionTypeName(string message)
        => message.Contains("AuthenticationException", StringComparison.Ordinal)
            || message.Contains("HttpRequestException", StringComparison.Ordinal)
            || message.Contains("SocketException", StringComparison.Ordinal)
            || message.Contains("IOException", StringComparison.Ordinal)
            || message.Contains("TimeoutException", StringComparison.Ordinal)
            || message.Contains("DbUpdateException", StringComparison.Ordinal)
            || message.Contains("PostgresException", StringComparison.Ordinal)
            || message.Contains("InvalidOperationException", StringComparison.Ordinal)
            || message.Contains("JsonException", StringComparison.Ordinal);
}
