/*
 * Compares the DNS names a binding asks for with the names on an issued certificate, ignoring
 * case, so renewal code can tell whether the certificate still covers exactly the configured
 * names.
 */
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Contracts;

namespace AlreLio.Acme;

/// <summary>
/// ACME-specific certificate posture helpers for renewal workflows.
/// </summary>
public static class AcmeRenewalEvaluator
{
    public static HashSet<string> GetDesiredDNSNames(EffectiveTlsCertificate binding)
    {
        var desired = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { binding.PrimaryDNSName };
        foreach (string san in binding.SubjectAlternativeNames)
            desired.Add(san);

        return desired;
    }

    public static bool DNSNamesMatchConfiguration(
        EffectiveTlsCertificate binding,
        CertificateInfo certInfo)
    {
        var desired = GetDesiredDNSNames(binding);
        var actual = new HashSet<string>(certInfo.DNSNames, StringComparer.OrdinalIgnoreCase);
        // A certificate listing no DNS names never matches. Example: desired {a.test} with an
        // empty actual set returns false here instead of reaching SetEquals.
        if (actual.Count == 0)
            return false;

        return desired.SetEquals(actual);
    }
}
