using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Configuration;

public class AppConfig
{
    public List<ManagedDNSDomain> DNSDomains { get; set; } = new();
    public List<DNSProvider> DNSProviders { get; set; } = new();

    /// <summary>
    /// Legacy root-level certificate paths (no DNS domains). Prefer <see cref="DNSDomains"/>.
    /// </summary>
    public CertificatesConfig Certificates { get; set; } = new();
    public WebServerConfig WebServer { get; set; } = new();
    public TasksConfig Tasks { get; set; } = new();
    public AgentsConfig Agents { get; set; } = new();
    public DatabaseConfig Database { get; set; } = new();
    public LicensingConfig Licensing { get; set; } = new();
    public AtlasConfig Atlas { get; set; } = new();
}

/// <summary>
/// Licensing bootstrap fields (non-secret). Set via alrelio.conf and/or host JSON override.
/// </summary>
public sealed class LicensingConfig
{
    /// <summary>Auth product base URL. Overridden by Licensing:AuthBaseUrl in app.json when set.</summary>
    public string? AuthBaseUrl { get; set; }

    /// <summary>Stable product instance id from Authority. Overridden by Licensing:ProductInstanceId in app.json when set.</summary>
    public Guid? ProductInstanceId { get; set; }
}

public sealed class ManagedDNSDomain
{
    public Guid Id { get; set; }
    [JsonPropertyName("dnsName")]
    public string DNSName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public List<DNSProvider> Providers { get; set; } = new();
    public List<ManagedCertificate> Certificates { get; set; } = new();

    /// <summary>
    /// Effective certificates for the agent TLS listener (maps PostgreSQL <c>config_bundle_certificates</c>
    /// under <c>config_bundle_dns_domains</c>).
    /// </summary>
    public IEnumerable<EffectiveTlsCertificate> EnumerateEffectiveCertificates()
    {
        foreach (var cert in Certificates)
        {
            yield return EffectiveTlsCertificate.Merge(this, cert);
        }
    }
}

public sealed class ManagedCertificate
{
    public Guid Id { get; set; }

    [JsonPropertyName("primaryDnsName")]
    public string PrimaryDNSName { get; set; } = string.Empty;
    public List<string> SubjectAlternativeNames { get; set; } = new();
    public CertificateKeySourceKind KeySource { get; set; }
    public CertificateKeyAlgorithmKind KeyAlgorithm { get; set; }

    /// <summary>Catalog CA profile FK when present (needed for in-process CSR issuance).</summary>
    public Guid? IdCaProfile { get; set; }

    /// <summary>
    /// Defaults to the TPM preference when a row does not set custody.
    /// </summary>
    public CertificateKeyCustodyKind KeyCustody { get; set; } = CertificateKeyCustodyKind.TpmPreferred;
}

/// <summary>
/// DNS parent zone plus one certificate row — enough for CSR subjects and server key lookup.
/// </summary>
public sealed class EffectiveTlsCertificate
{
    [JsonPropertyName("primaryDnsName")]
    public required string PrimaryDNSName { get; init; }

    [JsonPropertyName("parentDnsDomainName")]
    public required string ParentDNSDomainName { get; init; }

    /// <summary>
    /// Alias for the parent domain name; both always return the same value.
    /// </summary>
    public string DNSZoneName => ParentDNSDomainName;

    public List<string> SubjectAlternativeNames { get; init; } = new();

    /// <summary>Parent zone tsig algorithm from persistence (e.g. dnsmasq DDNS).</summary>
    public string? TsigAlgorithm { get; init; }

    public string? Email { get; init; }

    public Guid? ManagedCertificateId { get; init; }

    public CertificateKeySourceKind KeySource { get; init; }
    public CertificateKeyCustodyKind KeyCustody { get; init; } = CertificateKeyCustodyKind.TpmPreferred;
    public CertificateKeyAlgorithmKind KeyAlgorithm { get; init; }

    /// <summary>Catalog CA profile FK when present.</summary>
    public Guid? IdCaProfile { get; init; }

    /// <summary>
    /// Builds one effective row from a parent DNS domain and one child certificate.
    /// </summary>
    public static EffectiveTlsCertificate Merge(ManagedDNSDomain parent, ManagedCertificate cert)
    {
        // Only the first provider's TSIG algorithm is carried; any further providers are not used.
        var provider = parent.Providers.Count > 0 ? parent.Providers[0] : null;
        return new EffectiveTlsCertificate
        {
            PrimaryDNSName = cert.PrimaryDNSName,
            ParentDNSDomainName = parent.DNSName,
            TsigAlgorithm = provider?.TsigAlgorithm,
            Email = parent.Email,
            SubjectAlternativeNames = cert.SubjectAlternativeNames,
            ManagedCertificateId = cert.Id == Guid.Empty ? null : cert.Id,
            KeySource = cert.KeySource,
            KeyCustody = cert.KeyCustody,
            KeyAlgorithm = cert.KeyAlgorithm,
            IdCaProfile = cert.IdCaProfile
        };
    }
}

public static class AppConfigExtensions
{
    /// <summary>
    /// One <see cref="EffectiveTlsCertificate"/> per persisted <c>config_bundle_certificates</c> row
    /// under each <c>config_bundle_dns_domains</c>.
    /// </summary>
    public static IEnumerable<EffectiveTlsCertificate> EnumerateEffectiveTlsCertificates(this AppConfig config)
    {
        foreach (var dnsDomain in config.DNSDomains)
        {
            foreach (var effective in dnsDomain.EnumerateEffectiveCertificates())
            {
                yield return effective;
            }
        }
    }

    /// <summary>Total number of catalogue certificate rows across all DNS domains.</summary>
    public static int CountTlsCertificates(this AppConfig config) =>
        config.DNSDomains.Sum(d => d.Certificates.Count);

    /// <summary>
    /// The first certificate whose primary name matches, ignoring case, wins; a duplicate under a
    /// later domain is never reached.
    /// </summary>
    public static EffectiveTlsCertificate? FindEffectiveTlsCertificate(this AppConfig config, string primaryDNSName)
    {
        foreach (var parent in config.DNSDomains)
        {
            foreach (var cert in parent.Certificates)
            {
                if (cert.PrimaryDNSName.Equals(primaryDNSName, StringComparison.OrdinalIgnoreCase))
                {
                    return EffectiveTlsCertificate.Merge(parent, cert);
                }
            }
        }

        return null;
    }

    public static EffectiveTlsCertificate? TryResolveEffectiveTlsCertificate(this AppConfig config, string primaryDNSName)
    {
        var effective = config.FindEffectiveTlsCertificate(primaryDNSName);
        if (effective != null)
        {
            return effective;
        }

        // With no certificate row, a binding is built from the zone that holds the name, so names
        // under a known zone still resolve.
        var parent = CertificateSubjectRequestBuilder.FindDNSDomainForDNSName(config, primaryDNSName);
        return parent == null ? null : SynthesizeBinding(parent, primaryDNSName);
    }

    /// <summary>
    /// The synthesized certificate has an empty id, so its result has no ManagedCertificateId, and
    /// its only SAN is the primary name.
    /// </summary>
    private static EffectiveTlsCertificate SynthesizeBinding(ManagedDNSDomain parent, string primaryDNSName) =>
        EffectiveTlsCertificate.Merge(parent, new ManagedCertificate
        {
            PrimaryDNSName = primaryDNSName,
            SubjectAlternativeNames = new List<string> { primaryDNSName }
        });
}

public class CertbotConfig
{
    public string ExecutablePath { get; set; } = "certbot";
    public bool UseStaging { get; set; } = true;
}

public class CertificatesConfig
{
    public string? StoragePath { get; set; }
    /// <summary>Directory for ACME account material and certificate state.</summary>
    public string? AcmeConfigDirectory { get; set; }
    /// <summary>Directory for issuance diagnostics. Required for the host process.</summary>
    public string? LogsDir { get; set; }
}

/// <summary>
/// PostgreSQL connection settings read from the <c>&lt;Database&gt;</c> section of alrelio.conf.
/// </summary>
public sealed class DatabaseConfig
{
    public string? Host { get; set; }
    public int? Port { get; set; }
    public string? DatabaseName { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }

    /// <summary>
    /// Optional path to a file containing the password.
    /// </summary>
    public string? PasswordFile { get; set; }
}
