namespace AlreLio.DomainRegistration;

/// <summary>
/// TLDs whose registries do not reliably publish a transfer lock in WHOIS/RDAP responses.
/// For these TLDs a lock that is not reported as on is reported as unsupported.
/// </summary>
public static class TransferLockUnsupportedTldRegistry
{
    public static readonly IReadOnlySet<string> Tlds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "it"
    };

    /// <summary>
    /// Leading and trailing whitespace on the TLD is ignored and case does not matter. Null or
    /// blank is never unsupported.
    /// </summary>
    public static bool IsTransferLockUnsupportedForTld(string tld)
        => !string.IsNullOrWhiteSpace(tld) && Tlds.Contains(tld.Trim());
}
