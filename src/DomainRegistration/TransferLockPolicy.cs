/*
 * Adjusts a lookup's transfer lock kind for TLDs listed as lock-unsupported. For those TLDs "on"
 * is kept and every other value, including "off" and "unknown", becomes "unsupported". Results for
 * other TLDs are left unchanged.
 */
namespace AlreLio.DomainRegistration;

public static class TransferLockPolicy
{
    public static string NormalizeForTld(string tld, string transferLockKind)
    {
        if (!TransferLockUnsupportedTldRegistry.IsTransferLockUnsupportedForTld(tld))
        {
            return transferLockKind;
        }

        if (string.Equals(transferLockKind, "on", StringComparison.Ordinal))
        {
            return "on";
        }

        return "unsupported";
    }

    public static RegistrationLookupResult ApplyToResult(string tld, RegistrationLookupResult result) =>
        result with { TransferLockKind = NormalizeForTld(tld, result.TransferLockKind) };
}
