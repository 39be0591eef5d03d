/*
 * Turns exception messages from the enrollment and credential services into text for the user. The
 * first four cases match whole messages exactly and case-sensitively. Any other message that
 * mentions "CSR", in any case, gets the CSR advice, and everything else gets a generic fallback,
 * so raw service text never reaches the client.
 */
namespace AlreLio.Api.Endpoints;

internal static class ClientEnrollmentApiErrors
{
    public static string MapInvalidOperationMessage(string message)
    {
        return message switch
        {
            "Enrollment token is invalid." =>
                "The enrollment token is invalid. Request a new token from your administrator.",
            "Enrollment token was already used." =>
                "This enrollment token was already used. Request a new token from your administrator.",
            "Enrollment token has expired." =>
                "This enrollment token has expired. Request a new token from your administrator.",
            "Agent is revoked." =>
                "This agent is revoked. Contact your administrator.",
            _ when message.Contains("CSR", StringComparison.OrdinalIgnoreCase) =>
                "The CSR could not be processed. Check the PEM format and try again.",
            _ =>
                "Enrollment could not be completed. Check the token and CSR, or contact your administrator."
        };
    }
}
