using AlreLio.Acme.Protocol;
using AlreLio.Shared.Configuration;

namespace AlreLio.Acme;

/// <summary>
/// Picks a contact email for the ACME account: prefers the configured email when valid, then <c>admin@</c> on the effective
/// binding's parent DNS domain, then infers <c>admin@{zone}</c> from the certificate primary name. Invalid domains (for example without a dot) are
/// rejected because Let's Encrypt requires a resolvable contact domain.
/// </summary>
public static class AcmeContactEmail
{
    public static string Resolve(string configuredEmail, EffectiveTlsCertificate binding)
    {
        if (IsValidForLetsEncrypt(configuredEmail))
        {
            return configuredEmail.Trim();
        }

        if (!string.IsNullOrWhiteSpace(binding.ParentDNSDomainName))
        {
            var fromParent = "admin@" + binding.ParentDNSDomainName.Trim();
            if (IsValidForLetsEncrypt(fromParent))
            {
                return fromParent;
            }
        }

        var zone = InferDNSZone(binding.PrimaryDNSName);
        if (!string.IsNullOrWhiteSpace(zone))
        {
            var guessed = "admin@" + zone;
            if (IsValidForLetsEncrypt(guessed))
            {
                return guessed;
            }
        }

        throw new AcmeRequestException(
            "ACME account contact email is missing or invalid. Configure a valid email on the DNS domain or certificate in the catalogue (the domain part must contain at least one dot).");
    }

    public static bool IsValidForLetsEncrypt(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return false;
        }

        var v = email.Trim();
        var at = v.LastIndexOf('@');
        if (at <= 0 || at >= v.Length - 1)
        {
            return false;
        }

        var domain = v[(at + 1)..];
        return domain.Contains('.');
    }

    private static string? InferDNSZone(string primaryDNSName)
    {
        if (string.IsNullOrWhiteSpace(primaryDNSName))
        {
            return null;
        }

        // A trailing root dot is dropped first, so "host.example.com." infers "example.com". A
        // single label such as "localhost" yields null.
        var s = primaryDNSName.Trim().TrimEnd('.');
        var dot = s.IndexOf('.');
        return dot >= 0 ? s[(dot + 1)..] : null;
    }
}
