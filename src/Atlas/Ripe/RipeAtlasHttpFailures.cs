/*
 * Picks the operator-facing message for a failed RIPE Atlas response. 401 and 403 get fixed
 * key-permission text; otherwise any detail read from the body is used, and failing that a generic
 * text for the status.
 */
using System.Net;

namespace AlreLio.Atlas.Ripe;

internal static class RipeAtlasHttpFailures
{
    internal static string MapOperatorMessage(HttpStatusCode statusCode, string? responseBody)
    {
        if (statusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            return "RIPE Atlas API key was rejected. "
                + "Check ATLAS_RIPE_API_KEY permissions (Schedule a new measurement, "
                + "Get results from a non-public measurement).";
        }

        // For 401 and 403 the body is not read here, although CreateMeasurementFailedException
        // still checks it for quota text. A 429 with no readable detail gets the rate-limit text.
        var detail = RipeAtlasApiErrorParser.TryReadOperatorDetail(responseBody);
        if (!string.IsNullOrWhiteSpace(detail))
        {
            return detail;
        }

        return statusCode switch
        {
            HttpStatusCode.BadRequest => "RIPE Atlas rejected the request.",
            HttpStatusCode.TooManyRequests => "RIPE Atlas rate limit reached. Try again later.",
            _ => "RIPE Atlas request failed.",
        };
    }
}
