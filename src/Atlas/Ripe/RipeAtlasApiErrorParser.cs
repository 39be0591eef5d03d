/*
 * Reads RIPE Atlas error bodies to tell account quota exhaustion apart from other failures, and
 * pulls a readable detail string for operators. Both public entry points accept raw text that may
 * be empty or not JSON, and they return false or null on a JsonException instead of throwing.
 * Detail lookup takes the first non-blank entry in error.errors, then error.detail, then a
 * top-level detail. MapDetail turns quota and concurrency texts into fixed guidance.
 * CreateMeasurementFailedException combines these for callers that have an HTTP failure in hand.
 */
using System.Net;
using System.Text.Json;

namespace AlreLio.Atlas.Ripe;

internal static class RipeAtlasApiErrorParser
{
    /// <summary>
    /// Checks are made in this order: a substring match on the raw body, then JSON error.code 104,
    /// then any error.errors[].detail, then error.detail. For example, {"error":{"code":104}}
    /// returns true without looking at any detail.
    /// </summary>
    internal static bool IsDailyQuotaExceeded(string? responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return false;
        }

        // This runs before parsing, so quota text in a body that is not JSON, or that has an
        // unexpected shape, still counts.
        if (responseBody.Contains(
                "maximum daily results limit",
                StringComparison.OrdinalIgnoreCase) ||
            responseBody.Contains(
                "maximum daily spending limit",
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        try
        {
            using var document = JsonDocument.Parse(responseBody);
            var root = document.RootElement;
            if (!root.TryGetProperty("error", out var error) ||
                error.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // The code must be a JSON number; a string "104" does not match.
            if (error.TryGetProperty("code", out var errorCode) &&
                errorCode.ValueKind == JsonValueKind.Number &&
                errorCode.GetInt32() == 104)
            {
                return true;
            }

            if (error.TryGetProperty("errors", out var errors) &&
                errors.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in errors.EnumerateArray())
                {
                    if (entry.TryGetProperty("detail", out var detail) &&
                        detail.ValueKind == JsonValueKind.String &&
                        IsDailyQuotaDetail(detail.GetString()))
                    {
                        return true;
                    }
                }
            }

            // The single error.detail form is checked only after no entry in the errors array
            // matched.
            if (error.TryGetProperty("detail", out var legacyDetail) &&
                legacyDetail.ValueKind == JsonValueKind.String &&
                IsDailyQuotaDetail(legacyDetail.GetString()))
            {
                return true;
            }
        }
        catch (JsonException)
        {
            return false;
        }

        return false;
    }

    internal static RipeAtlasMeasurementFailedException CreateMeasurementFailedException(
        HttpStatusCode statusCode,
        string? responseBody,
        string operatorMessage)
    {
        // A quota match overrides operatorMessage, so the caller gets the quota subclass with its
        // fixed text whatever status the response had.
        if (IsDailyQuotaExceeded(responseBody))
        {
            return new RipeAtlasDailyQuotaExceededException(
                RipeAtlasDailyQuotaExceededException.OperatorMessage);
        }

        return new RipeAtlasMeasurementFailedException(operatorMessage);
    }

    internal static string? TryReadOperatorDetail(string? responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(responseBody);
            var root = document.RootElement;
            if (root.TryGetProperty("error", out var error) &&
                error.ValueKind == JsonValueKind.Object)
            {
                // Only the first entry with a non-blank string detail is used; later entries are
                // never examined.
                if (error.TryGetProperty("errors", out var errors) &&
                    errors.ValueKind == JsonValueKind.Array)
                {
                    foreach (var entry in errors.EnumerateArray())
                    {
                        if (entry.TryGetProperty("detail", out var detail) &&
                            detail.ValueKind == JsonValueKind.String)
                        {
                            var text = detail.GetString();
                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                return MapDetail(text);
                            }
                        }
                    }
                }

                if (error.TryGetProperty("detail", out var legacyDetail) &&
                    legacyDetail.ValueKind == JsonValueKind.String)
                {
                    var legacyText = legacyDetail.GetString();
                    if (!string.IsNullOrWhiteSpace(legacyText))
                    {
                        return MapDetail(legacyText);
                    }
                }
            }

            // Reached when error is missing, is not an object, or holds no usable detail. For
            // example, {"detail":"Not found."} yields "Not found.".
            if (root.TryGetProperty("detail", out var topLevel) &&
                topLevel.ValueKind == JsonValueKind.String)
            {
                var text = topLevel.GetString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return MapDetail(text);
                }
            }
        }
        catch (JsonException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// A detail containing "concurrent measurements", in any case, becomes the fixed wait-or-stop
    /// guidance; any other non-quota text is returned unchanged.
    /// </summary>
    private static string MapDetail(string detail)
    {
        if (IsDailyQuotaDetail(detail))
        {
            return RipeAtlasDailyQuotaExceededException.OperatorMessage;
        }

        if (detail.Contains(
                "concurrent measurements",
                StringComparison.OrdinalIgnoreCase))
        {
            return "RIPE Atlas already has too many active measurements for this target IP. "
                + "Wait for existing measurements to finish or stop stale ones in RIPE Atlas.";
        }

        return detail;
    }

    /// <summary>
    /// Uses the same two case-insensitive phrases as the raw-body check; null, empty or whitespace
    /// input gives false.
    /// </summary>
    private static bool IsDailyQuotaDetail(string? detail)
    {
        return !string.IsNullOrWhiteSpace(detail) &&
            (detail.Contains(
                    "maximum daily results limit",
                    StringComparison.OrdinalIgnoreCase) ||
                detail.Contains(
                    "maximum daily spending limit",
                    StringComparison.OrdinalIgnoreCase));
    }
}
