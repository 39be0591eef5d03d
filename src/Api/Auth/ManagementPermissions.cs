namespace AlreLio.Api.Auth;

/// <summary>
/// The canonical permission keys enforced by the Management API. Each is "a verb on a resource
/// area" in the <c>{area}.{verb}</c> shape, and each key here is what a protected endpoint
/// demands of the caller.
/// </summary>
public static class ManagementPermissions
{
    /// <summary>
    /// Key strings are matched against stored grants; renaming a value invalidates existing
    /// permission assignments.
    /// </summary>
    public const string DomainsRead = "domains.read";
    public const string DomainsWrite = "domains.write";

    public const string DNSRead = "dns.read";
    public const string DNSWrite = "dns.write";

    public const string CertificatesRead = "certificates.read";
    public const string CertificatesWrite = "certificates.write";
    public const string CertificatesRenew = "certificates.renew";
    public const string CertificatesIssue = "certificates.issue";
    public const string CertificatesDownload = "certificates.download";

    public const string AgentsRead = "agents.read";
    public const string AgentsWrite = "agents.write";
    public const string AgentsEnroll = "agents.enroll";
    public const string AgentsInstall = "agents.install";

    public const string CertificatePoliciesRead = "certificate_policies.read";
    public const string CertificatePoliciesWrite = "certificate_policies.write";

    public const string CaProfilesRead = "ca_profiles.read";
    public const string CaProfilesWrite = "ca_profiles.write";

    public const string TasksRead = "tasks.read";
    /// <summary>
    /// Rollback and cancel are separate grants from read, so viewing tasks does not allow changing
    /// them.
    /// </summary>
    public const string TasksRollback = "tasks.rollback";
    public const string TasksCancel = "tasks.cancel";

    public const string LicensingRead = "licensing.read";
    public const string LicensingWrite = "licensing.write";

    public const string AuditRead = "audit.read";

    public const string AlarmsRead = "alarms.read";
    public const string AlarmsWrite = "alarms.write";

    public const string CloudRead = "cloud.read";
    public const string CloudWrite = "cloud.write";

    /// <summary>The complete set, in dependency order (reads before writes per area).</summary>
    public static readonly string[] All =
    [
        DomainsRead, DomainsWrite, DNSRead, DNSWrite, CertificatesRead, CertificatesWrite,
        CertificatesRenew, CertificatesIssue, CertificatesDownload, AgentsRead, AgentsWrite, AgentsEnroll, AgentsInstall,
        CertificatePoliciesRead, CertificatePoliciesWrite, CaProfilesRead, CaProfilesWrite, TasksRead, TasksRollback,
        TasksCancel, LicensingRead, LicensingWrite, AuditRead, AlarmsRead, AlarmsWrite,
        CloudRead, CloudWrite,
    ];
}
