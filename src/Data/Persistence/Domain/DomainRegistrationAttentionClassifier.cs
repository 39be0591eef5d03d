/*
 * Derives the attention kinds for a domain registration from its expiry, transfer lock, contacts,
 * last lookup error and baseline contacts, and ranks those kinds into a single severity number.
 * Classify runs independent checks and appends each kind that applies, so one domain can carry
 * several kinds at once. All contact checks share one rule set: only the registrant,
 * administrative and technical roles count, matched ignoring case, and contacts are compared by
 * normalized per-role fingerprints. Lookup errors are read through DomainRegistrationLookupErrors,
 * which decides when an error is not a failure.
 */
using AlreLio.Shared.Persistence.Domain;

namespace AlreLio.Data.Persistence.Domain;

public static class DomainRegistrationAttentionClassifier
{
    /// <summary>
    /// This is an inclusive threshold in whole days: an expiry whose floored day count is from 0 to
    /// 60 is expiring_soon.
    /// </summary>
    public const int ExpiringSoonDays = 60;

    private static readonly string[] MonitoredContactRoles = ["registrant", "administrative", "technical"];

    public static IReadOnlyList<string> Classify(
        DateTime? expiresAtUtc,
        string? transferLockKind,
        IReadOnlyList<DomainRegistrationContactSnapshot> contacts,
        string? lastCheckError,
        DateTime? lastCheckedAtUtc,
        DateTime utcNow,
        string? baselineContactsSnapshotJson = null,
        bool evaluateContactsIncomplete = true)
    {
        var kinds = new List<string>();

        // Unsupported TLD and registration-not-found errors are not reported as lookup_failed; any
        // other non-blank error is.
        if (!string.IsNullOrWhiteSpace(lastCheckError)
            && !DomainRegistrationLookupErrors.IsUnsupportedTld(lastCheckError)
            && !DomainRegistrationLookupErrors.IsRegistrationNotFound(lastCheckError))
        {
            kinds.Add("lookup_failed");
        }

        if (IsRegistrationInformationIncomplete(expiresAtUtc, transferLockKind, lastCheckError, lastCheckedAtUtc))
            kinds.Add("registration_incomplete");

        if (expiresAtUtc is { } expires)
        {
            // Floor rounds a partial day down: 10.7 days left gives 10 and expiring_soon, half a
            // day past expiry gives -0.5, floored to -1, so expired, and 61.2 days gives 61 and no
            // kind.
            var days = (int)Math.Floor((expires - utcNow).TotalDays);
            if (days < 0)
                kinds.Add("expired");
            else if (days <= ExpiringSoonDays)
                kinds.Add("expiring_soon");
        }

        // Only the exact lowercase value off counts; unknown or null adds nothing here.
        if (string.Equals(transferLockKind, "off", StringComparison.Ordinal))
            kinds.Add("transfer_lock_off");

        if (ShouldEmitContactsIncomplete(
                contacts,
                baselineContactsSnapshotJson,
                lastCheckError,
                lastCheckedAtUtc,
                evaluateContactsIncomplete))
        {
            kinds.Add("contacts_incomplete");
        }

        return kinds;
    }

    /// <summary>
    /// Reports contacts_incomplete only as a regression: a successful check, current contacts
    /// missing a usable administrative or technical contact, a baseline that had both, and
    /// differing fingerprints. With no baseline, incomplete contacts raise nothing.
    /// </summary>
    public static bool ShouldEmitContactsIncomplete(
        IReadOnlyList<DomainRegistrationContactSnapshot> contacts,
        string? baselineContactsSnapshotJson,
        string? lastCheckError,
        DateTime? lastCheckedAtUtc,
        bool evaluateContactsIncomplete = true)
    {
        if (!evaluateContactsIncomplete)
            return false;

        if (lastCheckedAtUtc is null)
            return false;

        if (!string.IsNullOrWhiteSpace(lastCheckError))
            return false;

        if (!HasIncompleteContacts(contacts))
            return false;

        if (!HasEstablishedContactsBaseline(baselineContactsSnapshotJson))
            return false;

        var baseline = DomainRegistrationContactsSnapshot
            .FromJson(baselineContactsSnapshotJson!)
            .Contacts;
        if (!HasCompleteContacts(baseline))
            return false;

        return ContactsDifferFromBaseline(baseline, contacts);
    }

    /// <summary>
    /// Adds contacts_changed at most once, returning the same list when nothing is added and a copy
    /// otherwise.
    /// </summary>
    public static IReadOnlyList<string> WithContactsChangePending(
        IReadOnlyList<string> kinds,
        bool contactsChangePending)
    {
        if (!contactsChangePending)
            return kinds;

        if (kinds.Contains("contacts_changed"))
            return kinds;

        var merged = kinds.ToList();
        merged.Add("contacts_changed");
        return merged;
    }

    public static bool HasEstablishedContactsBaseline(string? baselineContactsSnapshotJson)
        => !string.IsNullOrWhiteSpace(baselineContactsSnapshotJson);

    public static bool IsRegistrationContactSnapshotComplete(
        IReadOnlyList<DomainRegistrationContactSnapshot> contacts)
        => !HasIncompleteContacts(contacts);

    /// <summary>
    /// Requires technical plus either administrative or registrant; registrant and administrative
    /// without technical returns false, as does an empty list.
    /// </summary>
    public static bool HasMonitoredRegistrationContactRoles(
        IReadOnlyList<DomainRegistrationContactSnapshot> contacts)
    {
        var roles = FilterMonitoredContacts(contacts)
            .Select(c => c.Role)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (roles.Count == 0)
            return false;

        return roles.Contains("administrative") && roles.Contains("technical")
            || roles.Contains("registrant") && roles.Contains("technical");
    }

    public static bool ContactsDifferFromBaseline(
        IReadOnlyList<DomainRegistrationContactSnapshot> baseline,
        IReadOnlyList<DomainRegistrationContactSnapshot> current)
        => ContactsChanged(current, baseline);

    /// <summary>
    /// The first kind found in this fixed order decides the value, so [lookup_failed, expired]
    /// gives 0. An empty or unsupported-only list gives 6, the same result as a list of
    /// unrecognized kinds.
    /// </summary>
    public static int AttentionSeverity(IReadOnlyList<string> kinds)
    {
        var visible = kinds
            .Where(k => k != "unsupported")
            .ToArray();
        if (visible.Length == 0)
            return 6;

        if (visible.Contains("expired"))
            return 0;
        if (visible.Contains("expiring_soon"))
            return 1;
        if (visible.Contains("transfer_lock_off"))
            return 2;
        if (visible.Contains("contacts_incomplete") || visible.Contains("contacts_changed"))
            return 3;
        if (visible.Contains("registration_incomplete"))
            return 4;
        if (visible.Contains("lookup_failed"))
            return 5;

        return 6;
    }

    public static bool NeedsAttention(IReadOnlyList<string> kinds)
        => kinds.Any(k => k != "unsupported");

    /// <summary>
    /// A non-blank error returns false, so failed lookups are left to lookup_failed. Otherwise a
    /// never-checked row, a missing expiry or a transfer lock of unknown counts as incomplete.
    /// </summary>
    public static bool IsRegistrationInformationIncomplete(
        DateTime? expiresAtUtc,
        string? transferLockKind,
        string? lastCheckError,
        DateTime? lastCheckedAtUtc)
    {
        if (!string.IsNullOrWhiteSpace(lastCheckError))
            return false;

        if (lastCheckedAtUtc is null)
            return true;

        if (expiresAtUtc is null)
            return true;

        return string.Equals(transferLockKind, "unknown", StringComparison.Ordinal);
    }

    private static bool HasCompleteContacts(IReadOnlyList<DomainRegistrationContactSnapshot> contacts)
        => !HasIncompleteContacts(contacts);

    /// <summary>
    /// Only the first administrative and the first technical contact are checked; an empty list
    /// counts as incomplete.
    /// </summary>
    private static bool HasIncompleteContacts(IReadOnlyList<DomainRegistrationContactSnapshot> contacts)
    {
        if (contacts.Count == 0)
            return true;

        var admin = contacts.FirstOrDefault(c =>
            string.Equals(c.Role, "administrative", StringComparison.OrdinalIgnoreCase));
        var tech = contacts.FirstOrDefault(c =>
            string.Equals(c.Role, "technical", StringComparison.OrdinalIgnoreCase));
        if (admin is null || tech is null)
            return true;

        return !HasUsableContact(admin) || !HasUsableContact(tech);
    }

    /// <summary>
    /// A contact is usable when any one of email, organization or display name is non-blank.
    /// </summary>
    public static bool HasUsableContact(DomainRegistrationContactSnapshot contact)
        => !string.IsNullOrWhiteSpace(contact.Email)
            || !string.IsNullOrWhiteSpace(contact.Organization)
            || !string.IsNullOrWhiteSpace(contact.DisplayName);

    private static bool ContactsChanged(
        IReadOnlyList<DomainRegistrationContactSnapshot> current,
        IReadOnlyList<DomainRegistrationContactSnapshot> previous)
    {
        // Contacts sharing a monitored role, ignoring case, are combined into one ordered fingerprint.
        var currentByRole = FilterMonitoredContacts(current)
            .GroupBy(c => c.Role, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => string.Join("\n", g.Select(ContactFingerprint).OrderBy(f => f, StringComparer.Ordinal)),
                StringComparer.OrdinalIgnoreCase);
        var previousByRole = FilterMonitoredContacts(previous)
            .GroupBy(c => c.Role, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => string.Join("\n", g.Select(ContactFingerprint).OrderBy(f => f, StringComparer.Ordinal)),
                StringComparer.OrdinalIgnoreCase);

        // Comparing over the union of role keys catches a role present on only one side, since
        // null against a fingerprint string counts as a change.
        foreach (var role in currentByRole.Keys.Union(previousByRole.Keys, StringComparer.OrdinalIgnoreCase))
        {
            currentByRole.TryGetValue(role, out var left);
            previousByRole.TryGetValue(role, out var right);
            if (!string.Equals(left, right, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    private static IEnumerable<DomainRegistrationContactSnapshot> FilterMonitoredContacts(
        IReadOnlyList<DomainRegistrationContactSnapshot> contacts)
        => contacts.Where(c => MonitoredContactRoles.Contains(c.Role, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Trims and lowercases each field, so ' X@Y ' and 'x@y' match; a null field becomes empty, so
    /// null and blank compare equal.
    /// </summary>
    private static string ContactFingerprint(DomainRegistrationContactSnapshot contact)
        => $"{contact.DisplayName?.Trim().ToLowerInvariant()}|{contact.Email?.Trim().ToLowerInvariant()}|{contact.Organization?.Trim().ToLowerInvariant()}";
}
