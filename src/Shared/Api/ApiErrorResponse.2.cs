/*
 * Turns licence and coupon failures into JSON results for minimal API endpoints: 403 for
 * subscription, limit and coupon problems, 429 for coupon rate limiting, and 404 for a missing
 * coupon account. The two subscription helpers pass a SubscriptionRequiredApiException to one
 * shared builder that fills the typed ApiErrorResponse. The coupon helpers instead send anonymous
 * objects with snake_case member names and codes taken from LicenseCouponFlow. When a Retry-After
 * value is given, a private wrapper sets that header before the inner JSON result runs.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;

namespace AlreLio.Shared.Api;

/// <summary>Wire shape for <c>code</c> + <c>message</c>, plus optional policy fields.</summary>
public sealed class ApiErrorResponse
{
    public string? Code { get; init; }
    public string? Message { get; init; }

    /// <summary>Required <c>has_action</c>, <c>operation_title</c>, <c>operation_desc</c> (and optional <see cref="SubscriptionUrl"/>) for <see cref="SubscriptionRequiredApiException"/> responses.</summary>
    public string? HasAction { get; init; }

    public string? OperationTitle { get; init; }
    public string? OperationDesc { get; init; }
    /// <summary>
    /// Holds null instead of an empty or whitespace URL, so a blank value from the exception is
    /// never sent as a link.
    /// </summary>
    public string? SubscriptionUrl { get; init; }
}

/// <summary>Writes common JSON error bodies for minimal API endpoints (403/429/404).</summary>
public static class ApiErrorResponses
{
    /// <summary>
    /// Takes code, message and description text from the caller and only the title and URL from the
    /// exception. For limit_exceeded the description is ex.Detail; for subscription_required it is
    /// a fixed sentence.
    /// </summary>
    private static IResult SubscriptionRequiredCore(
        string code,
        string message,
        string detail,
        SubscriptionRequiredApiException ex)
    {
        // HasAction is always "yes" here, and the status is always 403 whichever of the two
        // callers is used.
        return TypedResults.Json(new ApiErrorResponse
        {
            Code = code,
            Message = message,
            HasAction = "yes",
            OperationTitle = ex.OperationTitle,
            OperationDesc = detail,
            SubscriptionUrl = string.IsNullOrWhiteSpace(ex.SubscriptionUrl) ? null : ex.SubscriptionUrl,
        }, statusCode: StatusCodes.Status403Forbidden);
    }

    /// <returns><c>subscription_required</c>: Product not licensed for AlreLio (HTTP 403).</returns>
    public static IResult SubscriptionRequired(SubscriptionRequiredApiException ex)
        => SubscriptionRequiredCore("subscription_required", "Licence does not permit this feature", "AlreLio is not in the active licence key for this server.", ex);

    /// <returns><c>limit_exceeded</c>: AlreLio licence key limit reached (HTTP 403).</returns>
    public static IResult LimitExceeded(SubscriptionRequiredApiException ex)
        => SubscriptionRequiredCore("limit_exceeded", "Licence limit exceeded", ex.Detail, ex);

    /// <summary>
    /// Sends the same title and description as LicenseCouponInvalid, but with a different code and
    /// no message field.
    /// </summary>
    public static IResult LicenseCouponRequired()
        => TypedResults.Json(new
        {
            code = LicenseCouponFlow.CodeCouponRequired,
            has_action = "yes",
            operation_title = "Manage subscriptions",
            operation_desc = "This server requires an Examplesoft licence subscription. Open the Examplesoft subscriptions page for this appliance and sign in with your registered email, or purchase a new subscription."
        }, statusCode: StatusCodes.Status403Forbidden);
    public static IResult LicenseCouponInvalid()
        => TypedResults.Json(new
        {
            code = LicenseCouponFlow.CodeCouponInvalid,
            has_action = "yes",
            operation_title = "Manage subscriptions",
            operation_desc = "This server requires an Examplesoft licence subscription. Open the Examplesoft subscriptions page for this appliance and sign in with your registered email, or purchase a new subscription."
        }, statusCode: StatusCodes.Status403Forbidden);

    /// <summary>
    /// The header is optional. Without it, the caller still gets a 429 with the same body.
    /// </summary>
    public static IResult LicenseCouponRateLimited(string? retryAfterHeaderValue = null)
    {
        // A null, empty or whitespace value falls through to the plain result, so an empty
        // Retry-After header is never written.
        if (!string.IsNullOrWhiteSpace(retryAfterHeaderValue))
            return new HeaderResult(
                TypedResults.Json(
                    new
                    {
                        code = LicenseCouponFlow.CodeLicenseCouponRateLimited
                    },
                    statusCode: StatusCodes.Status429TooManyRequests),
                "Retry-After",
                retryAfterHeaderValue);

        return TypedResults.Json(
            new
            {
                code = LicenseCouponFlow.CodeLicenseCouponRateLimited
            },
            statusCode: StatusCodes.Status429TooManyRequests);
    }

    /// <summary>
    /// Returns 404 with only a code, and no action fields.
    /// </summary>
    public static IResult LicenseCouponAccountNotFound()
        => TypedResults.Json(new { code = LicenseCouponFlow.CodeLicenseCouponAccountNotFound }, statusCode: StatusCodes.Status404NotFound);

    /// <summary>
    /// Decorates any IResult with one response header, keeping the inner result's body and status.
    /// </summary>
    private sealed class HeaderResult(IResult inner, string name, string value) : IResult
    {
        public Task ExecuteAsync(HttpContext httpContext)
        {
            // The header is set before the inner result runs, because once the body is written the
            // response has started and headers can no longer be changed. The indexer replaces any
            // value already present.
            httpContext.Response.Headers[name] = value;
            return inner.ExecuteAsync(httpContext);
        }
    }
}
