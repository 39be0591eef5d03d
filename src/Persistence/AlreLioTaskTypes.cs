/*
 * Defines the dotted, lower-case string keys that name task kinds, each shaped as area, then
 * optional sub-area, then action, with underscores inside a segment. Because they are const, each
 * literal is copied into calling assemblies at compile time, so a changed value reaches other
 * assemblies only once they are rebuilt.
 */
namespace AlreLio.Persistence;

/// <summary>
/// Keys are unique within this class but not prefix-free, so matching must compare whole strings.
/// </summary>
public static class AlreLioTaskTypes
{
    public const string DomainCreate = "domain.create";
    public const string DomainUpdate = "domain.update";
    public const string DomainDelete = "domain.delete";
    public const string DomainRegistrationRefresh = "domain.registration.refresh";
    public const string DomainDnssecRefresh = "domain.dnssec.refresh";
    public const string ProviderCreate = "provider.create";
    public const string ProviderUpdate = "provider.update";
    public const string ProviderDelete = "provider.delete";
    public const string ProviderAttach = "provider.attach";
    public const string ProviderDetach = "provider.detach";
    /// <summary>
    /// Suffix matching is unsafe here: "registrar_provider.create" ends with "provider.create", so
    /// an EndsWith check for the provider key would also accept this one.
    /// </summary>
    public const string RegistrarProviderCreate = "registrar_provider.create";
    public const string RegistrarProviderUpdate = "registrar_provider.update";
    public const string RegistrarProviderDelete = "registrar_provider.delete";
    public const string RegistrarProviderDomainsSync = "registrar_provider.domains.sync";
    /// <summary>
    /// These share the dns_record. prefix with the change-set draft and execute keys declared in
    /// DNSRecordChangeSetTaskTypes.
    /// </summary>
    public const string DNSRecordCreate = "dns_record.create";
    public const string DNSRecordUpdate = "dns_record.update";
    public const string DNSRecordDelete = "dns_record.delete";
    public const string DNSSyncApply = "dns_sync.apply";
    public const string DNSAxfrPoll = "dns.axfr.poll";
    public const string CertificateCreate = "certificate.create";
    public const string CertificateUpdate = "certificate.update";
    public const string CertificateDelete = "certificate.delete";
    public const string CertificateRenewAuto = "certificate.renew.auto";
    public const string CertificateIssue = "certificate.issue";
    public const string CertificateRevoke = "certificate.revoke";
    public const string CertificateCaStatusRefresh = "certificate.ca_status.refresh";
    /// <summary>
    /// Rekey keys nest under certificate.rekey, so "certificate.issue" and
    /// "certificate.rekey.issue" are distinct even though both end in .issue.
    /// </summary>
    public const string CertificateRekeyIssue = "certificate.rekey.issue";
    public const string CertificateRekeyRevoke = "certificate.rekey.revoke";
    public const string LicensingRevalidate = "licensing.revalidate";
    /// <summary>
    /// "licensing.revalidate" is an exact prefix of this key, so a StartsWith test for the
    /// revalidate key would also match the tick.
    /// </summary>
    public const string LicensingRevalidateTick = "licensing.revalidate.tick";
    public const string AgentInstall = "agent.install";
    public const string AtlasMeasurementPlanRefresh = "atlas.measurement.plan.refresh";
    public const string AtlasIncidentReconcile = "atlas.incident.reconcile";
    public const string AtlasPopClassify = "atlas.pop.classify";
    public const string AtlasGeoTriangulate = "atlas.geo.triangulate";
    public const string AtlasMeshPathTrace = "atlas.mesh.path_trace";
    public const string AtlasPopPairHopRipeCorrelation = "atlas.pop_pair.hop_ripe_correlation";
    public const string AtlasPopPairHopGeoReset = "atlas.pop_pair.hop_geo_reset";
    public const string AtlasGeoReferenceSync = "atlas.geo_reference.sync";
    public const string AtlasGeoReferenceHealth = "atlas.geo_reference.health";
    public const string AtlasDiagnosticEscalate = "atlas.diagnostic.escalate";
    public const string AtlasStartupReconcile = "atlas.startup.reconcile";
    public const string AtlasGeoTriangulationReconcile = "atlas.geo.triangulation.reconcile";
    public const string AtlasRipeIncrementalMeasurement = "atlas.ripe.incremental.measurement";
    public const string AtlasGeoEstimateSelfHeal = "atlas.geo.estimate.self_heal";
    /// <summary>
    /// The value has no geo segment although the constant's name does, giving
    /// "atlas.hop.refinement.sanity"; code must use the constant rather than rebuild the string
    /// from the name.
    /// </summary>
    public const string AtlasHopGeoRefinementSanity = "atlas.hop.refinement.sanity";
    public const string AtlasHopDeviceClusterReconcile = "atlas.hop.device_cluster.reconcile";
    public const string AtlasHopRefinementPlan = "atlas.hop.refinement.plan";
    public const string AtlasGeoReferenceDiscover = "atlas.geo_reference.discover";
    /// <summary>
    /// The only key under the cloud area.
    /// </summary>
    public const string CloudHostProvision = "cloud.host.provision";
}
