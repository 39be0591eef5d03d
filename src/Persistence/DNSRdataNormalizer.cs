namespace AlreLio.Persistence;

/// <summary>
/// Normalizes DNS record content before persistence and during indexing.
/// MX records are stored in their canonical priority/target wire form.
/// </summary>
public static class DNSRdataNormalizer
{
    /// <summary>
    /// Returns the trimmed content to store; MX content is recomposed into its canonical wire value.
    /// </summary>
    public static string NormalizeStoredContent(string content, string recordType)
    {
        // Both stored and comparable forms classify the type the same way, so stored MX content
        // keeps matching its comparison key.
        var type = DNSZoneRecordClassifier.NormalizeType(recordType);
        // Null content becomes an empty string, so every return value is non-null and surrounding
        // whitespace never affects storage or comparison.
        var text = (content ?? string.Empty).Trim();
        return type switch
        {
            "MX" => NormalizeMxStoredContent(text),
            _    => text,
        };
    }

    /// <summary>
    /// Comparison form: trimmed content, lower-cased for name-valued record types
    /// (CNAME, NS, PTR, DNAME, SRV), MX handled by the MX codec.
    /// </summary>
    public static string NormalizeComparableContent(string content, string recordType)
    {
        var type = DNSZoneRecordClassifier.NormalizeType(recordType);
        var text = (content ?? string.Empty).Trim();
        // Only name-valued types are lower-cased; other content, such as TXT, keeps its case and
        // still compares case-sensitively.
        return type switch
        {
            "CNAME" or
            "NS"    or
            "PTR"   or
            "DNAME" or
            "SRV"   => text.ToLowerInvariant(),
            "MX"    => MxRecordPriorityCodec.NormalizeComparableContent(text),
            _       => text,
        };
    }

    private static string NormalizeMxStoredContent(string value)
    {
        // Content that does not split into priority and target is stored as trimmed, not rejected,
        // so malformed MX text still persists.
        if (MxRecordPriorityCodec.TrySplitWireValue(value, out var priority, out var target))
            return MxRecordPriorityCodec.ComposeWireValue(priority, target);
        return value;
    }
}
