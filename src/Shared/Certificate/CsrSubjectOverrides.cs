using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Certificate;

/// <summary>
/// Optional per-client X.509 subject overrides on a client certificate rule or CSR approval.
/// Null fields inherit the alrelio PKI subject defaults (SetupSubjects).
/// </summary>
public sealed record CsrSubjectDefaults(
    string? Organization = null,
    string? OrganizationalUnit = null,
    string? Locality = null,
    string? State = null,
    string? Country = null,
    string? CommonName = null
)
{
    /// <summary>
    /// Counts a field as set even when it is empty or whitespace, since only null means absent.
    /// </summary>
    public bool HasAnyField =>
        Organization is not null
        || OrganizationalUnit is not null
        || Locality is not null
        || State is not null
        || Country is not null
        || CommonName is not null;

    /// <summary>Materialises overrides against the primary agent DNS name.</summary>
    public ClientCsrSubjectOptions ToSubjectOptions(string primaryDNSName)
    {
        if (string.IsNullOrWhiteSpace(primaryDNSName))
            throw new ArgumentException("Primary DNS name is required.", nameof(primaryDNSName));

        // Blank common name falls back to the primary DNS name; the other fields are copied as
        // stored, untrimmed and blanks kept.
        var commonName = string.IsNullOrWhiteSpace(CommonName)
            ? primaryDNSName.Trim()
            : CommonName!.Trim();

        return new ClientCsrSubjectOptions
        {
            CommonName = commonName,
            Organization = Organization,
            OrganizationalUnit = OrganizationalUnit,
            Locality = Locality,
            State = State,
            Country = Country,
        };
    }

    /// <summary>
    /// Extracts sparse organisation overrides from a standing rule (agent or tier default).
    /// Returns null when the rule has no subject field overrides.
    /// </summary>
    public static CsrSubjectDefaults? FromCertificateRule(ClientCertificateRule? rule)
    {
        if (rule is null)
            return null;

        var defaults = new CsrSubjectDefaults(
            Organization: MapAgentOverrideField(rule.Organization),
            OrganizationalUnit: MapAgentOverrideField(rule.OrganizationalUnit),
            Locality: MapAgentOverrideField(rule.Locality),
            State: MapAgentOverrideField(rule.State),
            Country: MapAgentOverrideField(rule.Country),
            CommonName: MapAgentOverrideField(rule.SubjectCommonName)
        );

        // Null when every rule column is null, letting callers treat the rule as having no subject
        // overrides.
        return defaults.HasAnyField ? defaults : null;
    }

    /// <summary>Extracts sparse overrides from tier-default subject columns on certificate_policies.</summary>
    public static CsrSubjectDefaults? FromPolicy(
        Persistence.Catalogue.CertificatePolicyEntity? policy)
    {
        if (policy is null)
            return null;

        // Unlike the rule mapping, blank policy columns become null, so a policy can never clear a
        // field, only supply one.
        var defaults = new CsrSubjectDefaults(
            Organization: TrimOrNull(policy.SubjectOrganization),
            OrganizationalUnit: TrimOrNull(policy.SubjectOrganizationalUnit),
            Locality: TrimOrNull(policy.SubjectLocality),
            State: TrimOrNull(policy.SubjectState),
            Country: TrimOrNull(policy.SubjectCountry),
            CommonName: TrimOrNull(policy.SubjectCommonName)
        );

        return defaults.HasAnyField ? defaults : null;
    }

    /// <summary>
    /// Agent-rule columns are authored agent overrides when set; NULL inherits policy defaults.
    /// </summary>
    private static string? MapAgentOverrideField(string? ruleValue) => ruleValue?.Trim();

    private static string? TrimOrNull(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>JSON helpers for persisting CSR subject overrides on audit rows.</summary>
public static class CsrSubjectOverrideSerialization
{
    /// <summary>
    /// Camel-case names are part of the stored audit format; changing the policy breaks reading
    /// rows already written.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
    };

    public static string? Serialize(CsrSubjectDefaults? overrides) =>
        overrides is null
            ? null
            : System.Text.Json.JsonSerializer.Serialize(overrides, Options);

    public static CsrSubjectDefaults? Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        var parsed = System.Text.Json.JsonSerializer.Deserialize<CsrSubjectDefaults>(json, Options);
        // A stored object with every field null reads back as null, matching FromCertificateRule,
        // which never returns an all-null record. Malformed JSON throws rather than returning
        // null.
        return parsed?.HasAnyField == true ? parsed : null;
    }
}
