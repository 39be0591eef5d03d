/*
 * Converts MX record values between a combined "priority exchange" string and a separate exchange
 * with an optional priority. TrySplitWireValue is the shared parser. ToApiValue splits stored text
 * apart, ToStoredValue joins the parts back into one string, and ResolvePriority and
 * NormalizeComparableContent each pull one part out.
 */
namespace AlreLio.Persistence;

public static class MxRecordPriorityCodec
{
    public static bool IsMxType(string recordType)
    {
        return string.Equals((recordType ?? string.Empty).Trim(), "MX", StringComparison.OrdinalIgnoreCase);
    }

    public static string NormalizeExchange(string exchange)
    {
        return (exchange ?? string.Empty).Trim();
    }

    public static bool TrySplitWireValue(string content, out int priority, out string exchange)
    {
        priority = 0;
        exchange = string.Empty;
        var normalized = (content ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            return false;
        }

        // Splits at the first space only, so both sides must hold text. "10 mx1" gives 10 and
        // "mx1", while "mx1" alone fails.
        var idx = normalized.IndexOf(' ');
        if (idx <= 0 || idx >= normalized.Length - 1)
        {
            return false;
        }

        // Any int is accepted, so "-5 mx1" yields -5. "abc mx1" fails and leaves priority at 0.
        if (!int.TryParse(normalized.AsSpan(0, idx), out priority))
        {
            return false;
        }

        // Extra spaces after the first one are trimmed, so "10   mx1" gives "mx1".
        exchange = NormalizeExchange(normalized[(idx + 1)..]);
        return exchange.Length > 0;
    }

    public static string ComposeWireValue(int priority, string exchange)
    {
        return $"{priority} {NormalizeExchange(exchange)}";
    }

    public static (string content, int? priority) ToApiValue(string content, int? priority)
    {
        if (priority.HasValue)
        {
            // An explicit priority wins, and content is then taken to be the bare exchange.
            return (NormalizeExchange(content), priority);
        }

        return TrySplitWireValue(content, out var parsedPriority, out var parsedExchange)
            ? (parsedExchange, parsedPriority)
            : (NormalizeExchange(content), null);
    }

    public static (string content, int? priority) ToStoredValue(string content, int? priority)
    {
        var normalizedContent = (content ?? string.Empty).Trim();
        if (priority.HasValue)
        {
            return (ComposeWireValue(priority.Value, normalizedContent), priority);
        }

        // Recomposing collapses spacing, so "10   mx1" is stored as "10 mx1" with priority 10.
        // Text that doesn't split is kept unchanged with no priority.
        return TrySplitWireValue(normalizedContent, out var parsedPriority, out var parsedExchange)
            ? (ComposeWireValue(parsedPriority, parsedExchange), parsedPriority)
            : (normalizedContent, null);
    }

    public static int? ResolvePriority(string content, int? priority)
    {
        if (priority.HasValue)
        {
            return priority;
        }

        return TrySplitWireValue(content, out var parsedPriority, out _)
            ? parsedPriority
            : null;
    }

    public static string NormalizeComparableContent(string content)
    {
        // Drops the priority and case, so "10 MX1" and "20 mx1" compare as equal.
        return TrySplitWireValue(content, out _, out var exchange)
            ? exchange.ToLowerInvariant()
            : NormalizeExchange(content).ToLowerInvariant();
    }
}
