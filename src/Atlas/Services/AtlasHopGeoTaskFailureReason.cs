/*
 * Turns exceptions from traceroute hop geo tasks into a single-line reason for the user, with a
 * fixed fallback when nothing suitable is found. TryExtractReason first tries each inner exception
 * of an aggregate, then walks the InnerException chain. Known HTTP, JSON and database exception
 * types map to fixed texts, and other messages are used only if IsPublishableReason accepts them.
 * IsRipeCommunicationFailure walks exceptions the same way but only asks whether an HTTP or JSON
 * failure is present.
 */
namespace AlreLio.Atlas.Services;

using AlreLio.Atlas.Ripe;

internal static class AtlasHopGeoTaskFailureReason
{
    internal const string GenericFallback = "Traceroute hop geo could not be completed. Try again or contact support.";

    internal static string FromException(Exception ex)
    {
        return TryExtractReason(ex) ?? GenericFallback;
    }

    internal static string? TryExtractReason(Exception ex)
    {
        // The first inner exception that yields a reason wins; if none does, the aggregate's own
        // chain is still walked below.
        if (ex is AggregateException aggregate)
        {
            foreach (var inner in aggregate.InnerExceptions)
            {
                var reason = TryExtractReason(inner);
                if (reason is not null)
                {
                    return reason;
                }
            }
        }

        // Starts at the outermost exception, so the first match on the way inward decides the
        // result.
        for (var current = ex; current is not null; current = current.InnerException)
        {
            switch (current)
            {
                // When this guard fails, the loop moves on to the inner exception unless a later
                // case matches.
                case RipeAtlasMeasurementFailedException failed when IsPublishableReason(failed.Message):
                    return NormalizeReason(failed.Message);
                case HttpRequestException:
                    return "RIPE Atlas API could not be reached. Check outbound HTTPS to atlas.ripe.net.";
                case System.Text.Json.JsonException:
                    return "RIPE Atlas returned an unexpected response. Try again later.";
                case Microsoft.EntityFrameworkCore.DbUpdateException:
                    return "Geo triangulation catalogue update failed. Retry triangulation.";
                default:
                    // Any other exception contributes its own message if publishable, but a
                    // message mentioning a missing payload is swapped for a rerun hint.
                    if (current is { Message: var message } && IsPublishableReason(message))
                    {
                        var normalized = NormalizeReason(message);
                        if (normalized.Contains(
                                "payload was missing",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            return
                                "Geo triangulation task state was incomplete after RIPE measurements finished. "
                                + "Re-run triangulation.";
                        }

                        return normalized;
                    }

                    break;
            }
        }

        return null;
    }

    internal static bool IsRipeCommunicationFailure(Exception ex)
    {
        if (ex is AggregateException aggregate)
        {
            // One matching inner exception is enough, and unlike TryExtractReason the aggregate's
            // own chain is not walked afterwards.
            return aggregate.InnerExceptions.Any(IsRipeCommunicationFailure);
        }

        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is HttpRequestException or System.Text.Json.JsonException)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Rejects blank text, anything mentioning an exception, stack-frame fragments such as "at
    /// System.", and database driver or SQL state wording, so internals never reach the user.
    /// </summary>
    private static bool IsPublishableReason(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        var lower = message.ToLowerInvariant();
        if (lower.Contains("exception", StringComparison.Ordinal))
        {
            return false;
        }

        if (lower.Contains("inner exception", StringComparison.Ordinal))
        {
            return false;
        }

        if (message.Contains("at System.", StringComparison.Ordinal) ||
            message.Contains("at Microsoft.", StringComparison.Ordinal))
        {
            return false;
        }

        if (lower.Contains("npgsql", StringComparison.Ordinal) ||
            lower.Contains("postgresql", StringComparison.Ordinal) ||
            lower.Contains("clickhouse", StringComparison.Ordinal) ||
            lower.Contains("sqlstate", StringComparison.Ordinal))
        {
            return false;
        }

        return true;
    }

    private static string NormalizeReason(string message)
    {
        // Line breaks become spaces so the reason stays on one line; "a\r\nb" becomes "a  b"
        // before trimming.
        return message.Replace('\r', ' ').Replace('\n', ' ').Trim();
    }
}
