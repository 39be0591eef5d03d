/*
 * Turns certificate-issuance exceptions into short user-facing messages. A 429 from the
 * certificate authority gets a fixed rate-limit text, and other certificate-authority errors get
 * their own message. Invalid-operation and timeout errors show their message, and any other
 * exception gets a generic hint. Messages are flattened to one line and capped at 500 characters.
 */
using AlreLio.Acme.Protocol;

namespace AlreLio.Acme;

internal static class AcmeIssuanceFailureFormatter
{
    public static string Format(Exception ex)
    {
        // Unlike the certificate-authority branch, these two arms have no fallback text, so a
        // blank message gives an empty string.
        return ex switch
        {
            AcmeRequestException acme => FormatAcme(acme),
            InvalidOperationException invalidOperation => TrimMessage(invalidOperation.Message),
            TimeoutException timeout => TrimMessage(timeout.Message),
            _ => "Certificate issuance failed. Review DNS provider configuration and try again.",
        };
    }

    private static string FormatAcme(AcmeRequestException ex)
    {
        if (ex.StatusCode == 429)
        {
            return "The certificate authority rate-limited this request. Wait a few minutes and try again.";
        }

        string trimmed = TrimMessage(ex.Message);
        return string.IsNullOrWhiteSpace(trimmed)
            ? "The certificate authority rejected the request."
            : trimmed;
    }

    private static string TrimMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }

        // A lone "\r" is not replaced. A 600-character message returns its first 500 characters
        // plus "...", 503 in all.
        string trimmed = message.Trim().Replace("\r\n", " ").Replace('\n', ' ');
        return trimmed.Length <= 500
            ? trimmed
            : trimmed[..500] + "...";
    }
}
