/*
 * Derives a transfer lock kind from registry status lines by looking for clientTransferProhibited
 * or serverTransferProhibited. Each line is first lowercased and stripped of spaces and hyphens,
 * so "client transfer prohibited" and "Client-Transfer-Prohibited" both match. The general
 * variants answer "off" when no lock token is seen, while the WHOIS variants answer "unknown"
 * instead. Both text entry points return "unknown" for blank input and split the text on '\n'.
 */
namespace AlreLio.DomainRegistration;

internal static class TransferLockParser
{
    private static readonly string[] LockStatusTokens =
    [
        "clienttransferprohibited",
        "servertransferprohibited"
    ];

    public static string ParseFromStatusLines(IEnumerable<string> statusLines)
    {
        var hasLock = false;

        foreach (var line in statusLines)
        {
            if (ContainsLockToken(line))
            {
                hasLock = true;
            }
        }

        if (!hasLock)
        {
            return "off";
        }

        return "on";
    }

    public static string ParseFromWhoisStatusLines(IEnumerable<string> statusLines)
    {
        foreach (var line in statusLines)
        {
            if (ContainsLockToken(line))
            {
                return "on";
            }
        }

        return "unknown";
    }

    private static bool ContainsLockToken(string line)
    {
        var normalized = NormalizeStatusToken(line);
        // Tokens are matched as substrings, so a status line that carries extra text around the
        // token still counts as locked.
        return LockStatusTokens.Any(token => normalized.Contains(token, StringComparison.Ordinal));
    }

    private static string NormalizeStatusToken(string line)
    {
        return line
            .Trim()
            .ToLowerInvariant()
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal);
    }

    public static string ParseFromWhoisStatusText(string? rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return "unknown";
        }

        var lines = rawText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length == 0)
        {
            return "unknown";
        }

        return ParseFromWhoisStatusLines(lines);
    }

    public static string ParseFromStatusText(string? rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return "unknown";
        }

        var lines = rawText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length == 0)
        {
            return "unknown";
        }

        return ParseFromStatusLines(lines);
    }
}
