/*
 * Parses and checks DNS provider request fields without touching a database, throwing
 * ArgumentException with a message naming the broken rule. The two parsers accept lowercase,
 * snake_case and compact spellings before falling back to enum names. The validators cover
 * capability kind, RNDC port, server address, TSIG credential shape and TSIG field pairing.
 * DNSProviderTsigCredential calls ValidateTsigCredentialKeyNameFormat on each combined credential
 * it builds.
 */
using AlreLio.Shared.Configuration;

namespace AlreLio.Persistence;

/// <summary>
/// Pure validation and parsing logic for DNS provider create/update requests.
/// No database or runtime provider access.
/// </summary>
public static class DNSProviderValidation
{
    public static DNSProviderType ParseProviderType(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            throw new ArgumentException("ProviderType is required.");

        var t = raw.Trim().ToLowerInvariant();
        // Matching runs on the lowercased text, so "PowerDNS", "power_dns" and "powerdns" all map
        // to PowerDns. The fallback parses other enum member names case-insensitively.
        return t switch
        {
            "bind" => DNSProviderType.Bind,
            "cloudflare" => DNSProviderType.Cloudflare,
            "powerdns" or "power_dns" => DNSProviderType.PowerDns,
            "rfc_2136" or "rfc2136" => DNSProviderType.Rfc2136,
            "route_53" or "route53" => DNSProviderType.Route53,
            _ => Enum.TryParse<DNSProviderType>(raw.Trim(), ignoreCase: true, out var e)
                ? e
                : throw new ArgumentException($"Unknown ProviderType \"{raw.Trim()}\".")
        };
    }

    public static DNSProviderControlCapabilityKind ParseCapabilityKind(string raw)
    {
        // A blank value defaults to ZoneOnly instead of failing.
        if (string.IsNullOrWhiteSpace(raw))
            return DNSProviderControlCapabilityKind.ZoneOnly;

        var t = raw.Trim().ToLowerInvariant();
        return t switch
        {
            "full_control" or "fullcontrol" => DNSProviderControlCapabilityKind.FullControl,
            "zone_only" or "zoneonly" => DNSProviderControlCapabilityKind.ZoneOnly,
            _ => Enum.TryParse<DNSProviderControlCapabilityKind>(raw.Trim(), ignoreCase: true, out var e)
                ? e
                : throw new ArgumentException($"Unknown CapabilityKind \"{raw.Trim()}\".")
        };
    }

    /// <summary>
    /// The type argument is not read, so FullControl is rejected for every provider type.
    /// </summary>
    public static void ValidateCapabilityKind(DNSProviderType type, DNSProviderControlCapabilityKind capabilityKind)
    {
        // Temporarily disabled: BIND providers are forced to ZoneOnly.
        if (capabilityKind == DNSProviderControlCapabilityKind.FullControl)
            throw new ArgumentException("CapabilityKind FullControl is temporarily disabled. BIND providers currently support ZoneOnly only.");
    }

    public static void ValidateRndcPort(DNSProviderType type, DNSProviderControlCapabilityKind capabilityKind, int? rndcPort)
    {
        // A null port means none was supplied and always passes. Otherwise the port requires Bind
        // with FullControl and a value from 1 to 65535.
        if (rndcPort == null)
            return;
        if (type != DNSProviderType.Bind || capabilityKind != DNSProviderControlCapabilityKind.FullControl)
            throw new ArgumentException("RndcPort is only supported for Bind providers with CapabilityKind FullControl.");
        if (rndcPort is < 1 or > 65535)
            throw new ArgumentException("RndcPort must be between 1 and 65535.");
    }

    public static void ValidateServerAddress(DNSProviderType type, string? serverAddress)
    {
        // Cloudflare and Route53 may omit ServerAddress.
        if (type is (DNSProviderType.Bind or DNSProviderType.PowerDns or DNSProviderType.Rfc2136) && string.IsNullOrWhiteSpace(serverAddress))
            throw new ArgumentException($"{type} requires ServerAddress.");
    }

    /// <summary>
    /// For BIND and RFC 2136, TSIG credential must use the wire form <c>keyName:base64Secret</c> so the
    /// key name matches the TSIG <c>key</c> statement in BIND <c>named.conf</c>.
    /// Alternatively use <c>TsigKeyName</c> (plus Base64-only <c>Credential</c>).
    /// </summary>
    public static void ValidateTsigCredentialKeyNameFormat(DNSProviderType type, string credential)
    {
        // Non-TSIG provider types skip every check in this method.
        if (type is not (DNSProviderType.Bind or DNSProviderType.Rfc2136))
            return;

        var trimmed = credential.Trim();
        var colon = trimmed.IndexOf(':');
        // This is the same shape rule as TrySplitCombined: a non-empty key before the colon and
        // something after it.
        if (colon <= 0 || colon >= trimmed.Length - 1)
        {
            var looksLikeBase64Only = false;
            // The hint is added only when there is no colon and the whole value decodes as Base64.
            // So "c2VjcmV0" gets the hint, while "abc:" does not.
            if (colon < 0 && trimmed.Length > 0)
            {
                try
                {
                    _ = Convert.FromBase64String(trimmed);
                    looksLikeBase64Only = true;
                }
                catch
                {
                    // not a lone Base64 blob
                }
            }

            var hint = looksLikeBase64Only
                ? " This value looks like a Base64-only secret; use TsigKeyName with a Base64-only secret, or a single keyName:base64Secret credential."
                : string.Empty;
            throw new ArgumentException(
                $"{type} TSIG credential must use \"keyName:base64Secret\" where keyName matches the key statement in BIND named.conf.{hint}");
        }

        try
        {
            // Beyond being non-empty, the key name itself is not checked. Only the text after the
            // colon must decode as Base64.
            _ = Convert.FromBase64String(trimmed[(colon + 1)..].Trim());
        }
        catch (FormatException ex)
        {
            throw new ArgumentException($"{type} TSIG credential must include valid Base64 secret after the colon.", ex);
        }
    }

    /// <summary>
    /// Ensures TSIG algorithm and credential fields are allowed and present/absent consistently.
    /// </summary>
    public static void ValidateTsigFields(DNSProviderType type, string? tsigAlgorithm, bool hasCredential)
    {
        var algOk = !string.IsNullOrWhiteSpace(tsigAlgorithm);
        var tsigCapable = type is (DNSProviderType.Bind or DNSProviderType.Rfc2136);

        if (!tsigCapable)
        {
            if (algOk)
                throw new ArgumentException($"{type} does not use TsigAlgorithm; omit it.");
            return;
        }

        // For Bind or Rfc2136, the algorithm and credential must both be present or both be
        // absent. For example, a credential with a blank algorithm throws.
        if (hasCredential != algOk)
            throw new ArgumentException($"{type} requires TsigAlgorithm and Credential together, or neither when TSIG is not used.");
    }
}
