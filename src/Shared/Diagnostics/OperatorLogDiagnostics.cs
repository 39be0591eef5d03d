/*
 * Turns exceptions into short failure text that is safe to show clients. DescribeNetworkFailure
 * tries, in order: a readable message from an InvalidOperationException, NotSupportedException or
 * ArgumentException anywhere in the chain; then the innermost exception's type; then the wording
 * of an HttpRequestException. It falls back to "network request failed", and DescribeFailure swaps
 * that fallback for "operation failed". Messages containing "exception" or a listed exception type
 * name are never passed through. DescribeStartupFailure applies similar rules and adds a
 * PostgreSQL case, while the Is* helpers let callers branch on TLS problems.
 */
using System.Data.Common;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using Npgsql;

namespace AlreLio.Shared.Diagnostics;

/// <summary>
/// Maps internal exceptions to forbidden-word-free descriptions for client-visible error bodies.
/// </summary>
public static class OperatorLogDiagnostics
{
    public const string GenericFailure = "operation failed";

    public static string DescribeFailure(Exception exception)
    {
        // Comparing against the fallback literal keeps any specific network description and widens
        // only the generic one to GenericFailure.
        var network = DescribeNetworkFailure(exception);
        if (network != "network request failed")
        {
            return network;
        }

        return GenericFailure;
    }

    public static string DescribeNetworkFailure(Exception exception)
    {
        // This check runs before the root-cause checks, so an InvalidOperationException with a
        // readable message wins even when it wraps a SocketException.
        var product = TryDescribeProductFailure(exception);
        if (product is not null)
        {
            return product;
        }

        var root = GetRootCause(exception);
        if (root is SocketException socketEx)
        {
            return DescribeSocketFailure(socketEx);
        }

        if (root is AuthenticationException)
        {
            return DescribeTlsFailure(root);
        }

        if (root is TimeoutException)
        {
            return "request timed out";
        }

        if (root is IOException)
        {
            return "network I/O failed";
        }

        // Reached only when the innermost exception is none of the types above. Recursing on the
        // inner exception repeats the product and root checks from one level down. An
        // HttpRequestException with no inner exception is mapped from its message text instead.
        if (exception is HttpRequestException httpEx)
        {
            if (httpEx.InnerException is not null)
            {
                return DescribeNetworkFailure(httpEx.InnerException);
            }

            var fromMessage = MapHttpRequestMessage(httpEx.Message);
            if (fromMessage is not null)
            {
                return fromMessage;
            }
        }

        return "network request failed";
    }

    /// <summary>
    /// True when the innermost exception is an AuthenticationException, or when the already mapped
    /// text mentions TLS or certificate, such as "server certificate chain incomplete ..." from
    /// DescribeTlsFailure.
    /// </summary>
    public static bool IsTlsRelatedFailure(Exception exception, string mappedDetail)
    {
        var root = GetRootCause(exception);
        if (root is AuthenticationException)
        {
            return true;
        }

        return mappedDetail.Contains("TLS", StringComparison.OrdinalIgnoreCase)
            || mappedDetail.Contains("certificate", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsPartialChainFailure(Exception exception)
    {
        var root = GetRootCause(exception);
        return root is AuthenticationException auth
            && auth.Message.Contains("PartialChain", StringComparison.OrdinalIgnoreCase);
    }

    private static string? TryDescribeProductFailure(Exception exception)
    {
        // Walks from the outer exception inward and returns the first message that is non-blank
        // and free of exception wording. Subclasses of ArgumentException also qualify.
        for (Exception? ex = exception; ex is not null; ex = ex.InnerException)
        {
            if (ex is not InvalidOperationException
                and not NotSupportedException
                and not ArgumentException)
            {
                continue;
            }

            var message = ex.Message.Trim();
            if (string.IsNullOrWhiteSpace(message))
            {
                continue;
            }

            if (ContainsForbiddenLogVocabulary(message) || ContainsExceptionTypeName(message))
            {
                continue;
            }

            return message;
        }

        return null;
    }

    private static Exception GetRootCause(Exception exception)
    {
        var current = exception;
        while (current.InnerException is not null)
        {
            current = current.InnerException;
        }

        return current;
    }

    private static string DescribeSocketFailure(SocketException socketEx)
    {
        return socketEx.SocketErrorCode switch
        {
            SocketError.ConnectionRefused => "connection refused",
            SocketError.HostNotFound => "host not found",
            SocketError.TimedOut => "connection timed out",
            SocketError.NetworkUnreachable => "network unreachable",
            _ => "network connection failed"
        };
    }

    private static string DescribeTlsFailure(Exception authEx)
    {
        var message = authEx.Message;
        // PartialChain wording is checked first because it gives a more specific hint than the
        // generic untrusted-certificate branch.
        if (message.Contains("PartialChain", StringComparison.OrdinalIgnoreCase))
        {
            return "server certificate chain incomplete (platform CA may be missing or outdated)";
        }

        if (message.Contains("RemoteCertificateValidationCallback", StringComparison.OrdinalIgnoreCase)
            || message.Contains("remote certificate", StringComparison.OrdinalIgnoreCase)
            || message.Contains("certificate is invalid", StringComparison.OrdinalIgnoreCase))
        {
            return "TLS handshake failed: server certificate not trusted";
        }

        return "TLS handshake failed";
    }

    /// <summary>
    /// Returns null, so the caller uses its fallback, for blank text, for text with exception
    /// wording and for the generic HttpClient wrapper messages. Recognised phrases map to fixed
    /// text; for example, "Connection refused (host:443)" becomes "connection refused". Any other
    /// message is returned unchanged.
    /// </summary>
    private static string? MapHttpRequestMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return null;
        }

        if (message.Contains("connection refused", StringComparison.OrdinalIgnoreCase))
        {
            return "connection refused";
        }

        if (message.Contains("timed out", StringComparison.OrdinalIgnoreCase)
            || message.Contains("timeout", StringComparison.OrdinalIgnoreCase))
        {
            return "request timed out";
        }

        if (message.Contains("name or service not known", StringComparison.OrdinalIgnoreCase)
            || message.Contains("No such host", StringComparison.OrdinalIgnoreCase))
        {
            return "host not found";
        }

        if (ContainsForbiddenLogVocabulary(message)
            || message.Contains("error occurred while sending", StringComparison.OrdinalIgnoreCase)
            || message.Contains("SSL connection could not be established", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return message;
    }

    public static string DescribeStartupFailure(Exception exception)
    {
        // Only the top exception is checked here, not its chain. FormatException is accepted here
        // even though the product-message check does not accept it.
        if (exception is InvalidOperationException or FormatException or ArgumentException)
        {
            var message = exception.Message.Trim();
            if (!string.IsNullOrWhiteSpace(message)
                && !ContainsForbiddenLogVocabulary(message)
                && !ContainsExceptionTypeName(message))
            {
                return message;
            }
        }

        // Reports only the SQLSTATE code of an innermost PostgresException, never its message
        // text.
        if (GetRootCause(exception) is PostgresException pgEx)
        {
            return string.IsNullOrWhiteSpace(pgEx.SqlState)
                ? "Database error. Check PostgreSQL logs and connectivity."
                : $"Database error (SQL state {pgEx.SqlState}). Check PostgreSQL logs and connectivity.";
        }

        return "Startup could not complete. Check configuration and service logs.";
    }

    private static bool ContainsForbiddenLogVocabulary(string text)
    {
        // The check ignores case, so "Exception" in any casing blocks a message.
        return text.Contains("exception", StringComparison.OrdinalIgnoreCase)
               || text.Contains("innerexception", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsExceptionTypeName(string text)
    {
        // This check is ordinal and case-sensitive: it matches exact type names embedded in a
        // message.
        return text.Contains("AuthenticationException", StringComparison.Ordinal)
               || text.Contains("HttpRequestException", StringComparison.Ordinal)
               || text.Contains("SocketException", StringComparison.Ordinal)
               || text.Contains("IOException", StringComparison.Ordinal)
               || text.Contains("TimeoutException", StringComparison.Ordinal)
               || text.Contains("DbUpdateException", StringComparison.Ordinal)
               || text.Contains("PostgresException", StringComparison.Ordinal)
               || text.Contains("InvalidOperationException", StringComparison.Ordinal)
               || text.Contains("JsonException", StringComparison.Ordinal);
    }
}
