/*
 * Extracts registrar, expiry, transfer-lock kind and contacts from WHOIS text for any TLD,
 * accepting several common spellings for each key. Contacts come from two passes in a fixed order.
 * The first pass reads lines under section headings that map to a role; the second reads flat
 * "Prefix Field" keys and fills only roles the first pass left empty. TldWhoisParserBase runs this
 * parser first and then applies per-TLD adjustments.
 */
using AlreLio.DomainRegistration.Registry;

namespace AlreLio.DomainRegistration.Registry.Whois.Parsers;

internal sealed class GenericWhoisParser : IWhoisResponseParser
{
    /// <summary>
    /// Headings match case-insensitively, and several headings share one role; "Zone Contact", for
    /// example, counts as technical. Lines under any heading of the same role go into one bucket.
    /// </summary>
    private static readonly Dictionary<string, string> SectionRoleMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Registrant"] = "registrant",
        ["Registrant Contact"] = "registrant",
        ["Administrative Contact"] = "administrative",
        ["Admin Contact"] = "administrative",
        ["Technical Contact"] = "technical",
        ["Tech Contact"] = "technical",
        ["Zone Contact"] = "technical",
    };

    /// <summary>
    /// Accepts every TLD, so it can serve as the fallback when no TLD-specific parser matches.
    /// </summary>
    public bool CanParse(string tld) => true;

    public WhoisParsedData Parse(string rawText, string tld)
    {
        var data = new WhoisParsedData();
        var map = WhoisKeyValueHelper.ParseKeyValues(rawText);

        data.RegistrarName = WhoisKeyValueHelper.FirstValue(
            map,
            "Registrar",
            "Registrar Name",
            "Sponsoring Registrar",
            "registrar name");
        data.ExpiresAtUtc = WhoisKeyValueHelper.ParseExpiry(
            WhoisKeyValueHelper.FirstValue(
                map,
                "Registry Expiry Date",
                "Registrar Registration Expiration Date",
                "Expiration Date",
                "Expiry Date",
                "Expiry date",
                "expire-date",
                "paid-till",
                "Renewal Date",
                "Record expires on"));

        var statusLines = WhoisKeyValueHelper.StatusValues(map).ToArray();
        // When there are no status lines, the kind is "unknown" and TransferLockParser is never
        // called.
        data.TransferLockKind = statusLines.Length > 0
            ? TransferLockParser.ParseFromWhoisStatusLines(statusLines)
            : "unknown";

        // Order matters: section contacts must be added first, because the inline pass skips any
        // role that is already present.
        ParseSectionContacts(rawText, data);
        ParseInlineContacts(map, data);

        return data;
    }

    private static void ParseSectionContacts(string rawText, WhoisParsedData data)
    {
        var buckets = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (section, fieldLine) in WhoisKeyValueHelper.EnumerateSectionLines(rawText))
        {
            if (!SectionRoleMap.TryGetValue(section, out var role))
            {
                continue;
            }

            var separator = fieldLine.IndexOf(':');
            // Skips lines with no colon or with an empty key. The split happens at the first
            // colon, so "Updated: 10:30" gives key "Updated" and value "10:30".
            if (separator <= 0)
            {
                continue;
            }

            var key = fieldLine[..separator].Trim();
            var value = fieldLine[(separator + 1)..].Trim();
            if (!buckets.TryGetValue(role, out var bucket))
            {
                bucket = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                buckets[role] = bucket;
            }
            // If a key repeats within one role's bucket, the last value wins.
            bucket[key] = value;
        }

        foreach (var (role, bucket) in buckets)
        {
            var email = WhoisKeyValueHelper.FirstValue(bucket, "Email", "E-mail", "e-mail");
            var org = WhoisKeyValueHelper.FirstValue(bucket, "Organization", "Org", "Organisation", "Company Name");
            var name = WhoisKeyValueHelper.FirstValue(bucket, "Name", "Person", "Contact Name");
            // A bucket yields at most one contact, and only when it has an email, an organization
            // or a name.
            if (string.IsNullOrWhiteSpace(email) && string.IsNullOrWhiteSpace(org) && string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            data.Contacts.Add(new RegistrationContact(role, email, org, name));
        }
    }

    private static void ParseInlineContacts(Dictionary<string, string> map, WhoisParsedData data)
    {
        AddRoleContact(data, map, "registrant", "Registrant");
        AddRoleContact(data, map, "administrative", "Admin", "Administrative");
        AddRoleContact(data, map, "technical", "Tech", "Technical");
    }

    private static void AddRoleContact(
        WhoisParsedData data,
        Dictionary<string, string> map,
        string role,
        params string[] prefixes)
    {
        // Existing contacts from the section pass take precedence over inline keys for the same
        // role.
        if (data.Contacts.Any(c => string.Equals(c.Role, role, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // Prefixes are tried in order, and the first one with any field wins; "Admin ..." keys
        // beat "Administrative ..." keys.
        foreach (var prefix in prefixes)
        {
            var email = WhoisKeyValueHelper.FirstValue(map, $"{prefix} Email", $"{prefix} E-mail");
            var org = WhoisKeyValueHelper.FirstValue(map, $"{prefix} Organization", $"{prefix} Org");
            // The bare prefix also counts as a name key, so a plain "Registrant: ..." line
            // supplies the registrant's name.
            var name = WhoisKeyValueHelper.FirstValue(map, $"{prefix} Name", prefix);
            if (string.IsNullOrWhiteSpace(email) && string.IsNullOrWhiteSpace(org) && string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            data.Contacts.Add(new RegistrationContact(role, email, org, name));
            return;
        }
    }
}
