/*
 * Decides whether a stored registration row should be refreshed, given whether its TLD is managed,
 * and derives the row's TLD from its normalized domain name.
 */
using AlreLio.DomainRegistration;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Domain;

namespace AlreLio.Data.Persistence.Domain;

/// <summary>
/// Post-deployment reconciliation for domain registration rows persisted under an older
/// refresh implementation.
/// </summary>
internal static class DomainRegistrationStartupReconciliation
{
    public static bool NeedsRefresh(
        DomainRegistrationStateEntity row,
        bool isManagedTld)
    {
        // A row whose domain was not loaded is never refreshed and yields no TLD below.
        if (row.DNSDomain is null)
        {
            return false;
        }

        var isUnsupported = DomainRegistrationLookupErrors.IsUnsupportedRegistrationState(
            row.LastCheckedAtUtc,
            row.NextCheckAtUtc,
            row.LastCheckError);

        // A not-found error is refreshed only when the row is not in the unsupported state.
        if (DomainRegistrationLookupErrors.IsRegistrationNotFound(row.LastCheckError)
            && !isUnsupported)
        {
            return true;
        }

        if (isUnsupported && isManagedTld)
        {
            return true;
        }

        // Outcomes: unsupported with unmanaged TLD gives false, supported with managed TLD and no
        // not-found error gives false, supported with unmanaged TLD gives true.
        return !isUnsupported && !isManagedTld;
    }

    public static string? ExtractTld(DomainRegistrationStateEntity row)
    {
        if (row.DNSDomain is null)
        {
            return null;
        }

        var tld = DomainNameHelper.ExtractTld(
            DomainNameHelper.NormalizeDnsName(row.DNSDomain.DNSName));
        return string.IsNullOrWhiteSpace(tld) ? null : tld;
    }
}
