namespace AlreLio.Persistence;

/// <summary>
/// Best-effort classification of declared zone records vs likely runtime/DNSSEC-managed rows from AXFR.
/// </summary>
public static class DNSZoneRecordClassifier
{
    /// <summary>
    /// Normalizes AXFR owner names to a comparable "relative" form using the zone apex.
    /// PowerDNS && some slaves return the zone apex as fully-qualified (e.g. "example.com"), while
    /// declared draft records are stored without the apex suffix (e.g. "www" for "www.example.com.").
    /// Use <see cref="ToRelativeOwnerFromZoneFqdn"/> at the transfer/poll boundary so the rest of the
    /// system only ever sees the relative form.
    /// </summary>
    public static string ToRelativeOwnerFromZoneFqdn(string ownerFromTransfer, string zoneDNSName)
    {
        // Null or blank input and a bare "." both normalize to empty, so they map to the apex
        // marker.
        var owner = NormalizeLabel(ownerFromTransfer);
        var zone = NormalizeLabel(zoneDNSName);
        if (owner.Length == 0)
        {
            return "@";
        }

        if (owner.Equals(zone, StringComparison.OrdinalIgnoreCase))
        {
            return "@";
        }

        // The leading dot keeps a name like "badexample.com" from matching zone "example.com";
        // only whole trailing labels are stripped.
        var zoneSuffix = "." + zone;
        if (owner.Length > zoneSuffix.Length
            && owner.EndsWith(zoneSuffix, StringComparison.OrdinalIgnoreCase))
        {
            return owner[..^zoneSuffix.Length];
        }

        // Names outside the zone come back trimmed but otherwise unchanged, in their original
        // case.
        return owner;
    }

    public static string NormalizeRrsetName(string recordName, string zoneDNSName)
    {
        var relative = ToRelativeOwnerFromZoneFqdn(recordName, zoneDNSName);
        // The apex is keyed by the zone name itself rather than "@", lowercased like every other
        // owner.
        if (relative.Length == 0 || relative.Equals("@", StringComparison.Ordinal))
        {
            return NormalizeLabel(zoneDNSName).ToLowerInvariant();
        }

        return relative.ToLowerInvariant();
    }

    public static string NormalizeType(string recordType)
    {
        return (recordType ?? "").Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Decided by type alone; name and zone are not consulted, so these types count as
    /// server-maintained at any owner.
    /// </summary>
    public static bool IsZoneManaged(string recordName, string recordType, string zoneDNSName)
    {
        var t = NormalizeType(recordType);
        if (t == "SOA")
        {
            return true;
        }

        if (t == "DNSKEY" || t == "RRSIG" || t == "NSEC" || t == "NSEC3" || t == "NSEC3PARAM")
        {
            return true;
        }

        return false;
    }

    /// <summary>True for an owner that denotes the zone apex (empty/@/zone name), after FQDN normalization.</summary>
    public static bool IsApexOwner(string recordName, string zoneDNSName)
    {
        var owner = NormalizeLabel(recordName);
        var zone = NormalizeLabel(zoneDNSName);
        return owner.Length == 0 || owner.Equals("@", StringComparison.Ordinal)
               || owner.Equals(zone, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeLabel(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "";
        }

        return name.Trim().TrimEnd('.');
    }
}
