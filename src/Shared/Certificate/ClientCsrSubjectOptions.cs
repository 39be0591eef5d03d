/*
 * Resolves the subject for a client certificate by layering an agent's override values over policy
 * defaults, with the agent's primary DNS name as the last fallback for the common name. The
 * rule-based entry points first turn a certificate rule into sparse overrides, then every path
 * runs through the three-argument Merge, which picks each field on its own.
 */
using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Certificate;

/// <summary>Resolved X.509 subject used when building a client certificate.</summary>
public sealed class ClientCsrSubjectOptions
{
    public required string CommonName { get; init; }

    public string? Organization { get; init; }

    public string? OrganizationalUnit { get; init; }

    public string? Locality { get; init; }

    public string? State { get; init; }

    public string? Country { get; init; }

    /// <summary>Builds subject options from a standing rule alone, without policy defaults.</summary>
    public static ClientCsrSubjectOptions FromCertificateRule(ClientCertificateRule? rule, string primaryDNSName) =>
        Merge(null, CsrSubjectDefaults.FromCertificateRule(rule), primaryDNSName);

    /// <summary>
    /// Routes the rule through CsrSubjectDefaults.FromCertificateRule, which trims values but keeps
    /// blank strings as empty rather than null, so a blank rule field still counts as an explicit
    /// override here.
    /// </summary>
    public static ClientCsrSubjectOptions Merge(
        CsrSubjectDefaults? policyDefaults,
        ClientCertificateRule? agentRule,
        string primaryDNSName) =>
        Merge(policyDefaults, CsrSubjectDefaults.FromCertificateRule(agentRule), primaryDNSName);

    /// <summary>
    /// Agent overrides win over policy defaults. A blank agent value clears the field
    /// (or falls back to the primary DNS name for the common name).
    /// </summary>
    public static ClientCsrSubjectOptions Merge(
        CsrSubjectDefaults? policyDefaults,
        CsrSubjectDefaults? agentOverrides,
        string primaryDNSName)
    {
        // Checked first because the trimmed DNS name is the common name of last resort.
        if (string.IsNullOrWhiteSpace(primaryDNSName))
            throw new ArgumentException("Primary DNS name is required.", nameof(primaryDNSName));

        var commonName = PickCommonName(
            agentOverrides?.CommonName,
            policyDefaults?.CommonName,
            primaryDNSName.Trim()
        );

        return new ClientCsrSubjectOptions
        {
            CommonName = commonName,
            Organization = PickOptional(agentOverrides?.Organization, policyDefaults?.Organization),
            OrganizationalUnit = PickOptional(agentOverrides?.OrganizationalUnit, policyDefaults?.OrganizationalUnit),
            Locality = PickOptional(agentOverrides?.Locality, policyDefaults?.Locality),
            State = PickOptional(agentOverrides?.State, policyDefaults?.State),
            Country = PickOptional(agentOverrides?.Country, policyDefaults?.Country),
        };
    }

    /// <summary>
    /// A set agent value, even a blank one, stops the search. Agent "  " with policy "corp" gives
    /// the DNS name, not "corp". Agent null with policy " web01 " gives "web01".
    /// </summary>
    private static string PickCommonName(string? agentValue, string? policyValue, string primaryDNSName)
    {
        if (agentValue is not null)
        {
            var trimmed = agentValue.Trim();
            return trimmed.Length > 0 ? trimmed : primaryDNSName;
        }

        return string.IsNullOrWhiteSpace(policyValue) ? primaryDNSName : policyValue.Trim();
    }

    /// <summary>
    /// Unlike the common name, there is no fallback once the agent value is set. Agent "" with
    /// policy "Acme" yields null, which clears Organization.
    /// </summary>
    private static string? PickOptional(string? agentValue, string? policyValue)
    {
        if (agentValue is not null)
            return string.IsNullOrWhiteSpace(agentValue) ? null : agentValue.Trim();

        return TrimOrNull(policyValue);
    }

    private static string? TrimOrNull(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
