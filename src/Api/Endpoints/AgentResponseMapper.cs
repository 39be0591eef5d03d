/*
 * Builds agent certificate responses in three ways: from a catalogue entry, from a raw expiry
 * time, or with no expiry for issue metadata. It also turns key source and custody enums into the
 * lowercase strings that those responses carry.
 */
using AlreLio.Api.Endpoints.Management;
using AlreLio.Shared.Contracts;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Api.Endpoints;

internal static class AgentResponseMapper
{
    public static AgentCertificateDetailResponse ToDetailResponse(
        CertificateInfo info,
        CsrSubjectDefaultsResponse? csrSubjectDefaults = null,
        string? keySource = null,
        string? keyCustody = null) =>
        new(
            info.PrimaryDNSName,
            info.DNSNames,
            info.ExpiryDate,
            info.IsExpiringSoon,
            info.DaysUntilExpiry,
            csrSubjectDefaults,
            keySource,
            keyCustody);

    public static AgentCertificateDetailResponse ToDetailResponse(
        string primaryDNSName,
        IReadOnlyList<string> DNSNames,
        DateTime notAfterUtc,
        CsrSubjectDefaultsResponse? csrSubjectDefaults = null,
        string? keySource = null,
        string? keyCustody = null)
    {
        // Whole days remaining, rounded down, and the 30-day threshold is applied to this rounded
        // value. For example, 30.5 days left gives 30 and counts as expiring soon, while an expiry
        // half a day in the past gives -1.
        var daysUntil = (int)Math.Floor((notAfterUtc.ToUniversalTime() - DateTime.UtcNow).TotalDays);
        return new AgentCertificateDetailResponse(
            primaryDNSName,
            DNSNames,
            notAfterUtc,
            daysUntil <= 30,
            daysUntil,
            csrSubjectDefaults,
            keySource,
            keyCustody);
    }

    /// <summary>
    /// When no expiry is known, expiry and days are null but IsExpiringSoon is set to true.
    /// </summary>
    public static AgentCertificateDetailResponse ToIssueMetadataResponse(
        string primaryDNSName,
        IReadOnlyList<string> DNSNames,
        CsrSubjectDefaultsResponse? csrSubjectDefaults,
        string? keySource = null,
        string? keyCustody = null) =>
        new(primaryDNSName, DNSNames, null, true, null, csrSubjectDefaults, keySource, keyCustody);

    /// <summary>
    /// Any value other than the two named kinds, including undeclared ones, is reported as either.
    /// </summary>
    public static string FormatKeySource(CertificateKeySourceKind keySource) => keySource switch
    {
        CertificateKeySourceKind.ServerGenerated => "server_generated",
        CertificateKeySourceKind.ClientSupplied => "client_supplied",
        _ => "either"
    };

    /// <summary>
    /// Unmatched values fall back to tpm_preferred, while the Either member itself maps to either.
    /// </summary>
    public static string FormatKeyCustody(CertificateKeyCustodyKind keyCustody) => keyCustody switch
    {
        CertificateKeyCustodyKind.TpmRequired => "tpm_required",
        CertificateKeyCustodyKind.TpmPreferred => "tpm_preferred",
        CertificateKeyCustodyKind.TpmWrappedDisk => "tpm_wrapped_disk",
        CertificateKeyCustodyKind.SoftwareSealed => "software_sealed",
        CertificateKeyCustodyKind.Either => "either",
        _ => "tpm_preferred"
    };
}
