using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data;

/// <summary>Primary relational context for AlreLio metadata (PostgreSQL). Secret material lives encrypted in <see cref="EncryptedSecretEntity" />.</summary>
public sealed partial class AlreLioDbContext(DbContextOptions<AlreLioDbContext> options) : DbContext(options)
{
    /// <summary>Managed DNS zones tracked for operators (<c>dns_domains</c>).</summary>
    public DbSet<DNSDomainEntity> DNSDomains => Set<DNSDomainEntity>();

    /// <summary>Named DNS connectors (<c>dns_providers</c>).</summary>
    public DbSet<DNSProviderEntity> DNSProviders => Set<DNSProviderEntity>();

    /// <summary>Registrar connector definitions (<c>registrar_providers</c>).</summary>
    public DbSet<RegistrarProviderEntity> RegistrarProviders => Set<RegistrarProviderEntity>();

    /// <summary>Junction rows linking domains and DNS/registrar providers (<c>dns_domain_provider_links</c>).</summary>
    public DbSet<DNSDomainProviderLinkEntity> DNSDomainProviderLinks => Set<DNSDomainProviderLinkEntity>();

    /// <summary>Catalogued DNS records (<c>dns_records</c>).</summary>
    public DbSet<DNSRecordEntity> DNSRecords => Set<DNSRecordEntity>();

    /// <summary>ACME-backed managed certificates (<c>managed_certificates</c>).</summary>
    public DbSet<ManagedCertificateEntity> ManagedCertificates => Set<ManagedCertificateEntity>();

    /// <summary>Envelope-encrypted blobs (<c>encrypted_secrets</c>).</summary>
    public DbSet<EncryptedSecretEntity> EncryptedSecrets => Set<EncryptedSecretEntity>();

    /// <summary>Hash-chained KMC audit ledger (<c>kmc_audit_logs</c>).</summary>
    public DbSet<KmcAuditLogEntity> KmcAuditLogs => Set<KmcAuditLogEntity>();

    /// <summary>Append-only operator / alrelio audit trail (<c>operator_audit_logs</c>).</summary>
    public DbSet<OperatorAuditLogEntity> OperatorAuditLogs => Set<OperatorAuditLogEntity>();

    /// <summary>DNS sync audit root (<c>dns_sync_applies</c>).</summary>
    public DbSet<DNSSyncApplyEntity> DNSSyncApplies => Set<DNSSyncApplyEntity>();

    /// <summary>DNS sync apply set-item decisions (<c>dns_sync_apply_decisions</c>).</summary>
    public DbSet<DNSSyncApplyDecisionEntity> DNSSyncApplyDecisions => Set<DNSSyncApplyDecisionEntity>();

    /// <summary>DNS zone-apply operation outcomes (<c>dns_zone_apply_ops</c>).</summary>
    public DbSet<DNSZoneApplyOpEntity> DNSZoneApplyOps => Set<DNSZoneApplyOpEntity>();

    /// <summary>Durable alrelio task rows (<c>alrelio_tasks</c>).</summary>
    public DbSet<AlreLioTaskEntity> Tasks => Set<AlreLioTaskEntity>();

    /// <summary>Per-task log lines (<c>alrelio_task_log_entries</c>).</summary>
    public DbSet<AlreLioTaskLogEntryEntity> TaskLogEntries => Set<AlreLioTaskLogEntryEntity>();

    /// <summary>Optional LicensingHub client binding rows (<c>licensing_hub_bindings</c>).</summary>
    public DbSet<LicensingHubBindingEntity> LicensingHubBindings => Set<LicensingHubBindingEntity>();

    /// <summary>LicensingHub install binding for this alrelio (<c>licensing_installs</c>).</summary>
    public DbSet<LicensingInstallEntity> LicensingInstalls => Set<LicensingInstallEntity>();

    /// <summary>Enrolled agent identities (<c>agents</c>).</summary>
    public DbSet<AgentEntity> Agents => Set<AgentEntity>();

    /// <summary>Platform CA configuration rows (<c>platform_certificate_authorities</c>).</summary>
    public DbSet<PlatformCertificateAuthorityEntity> PlatformCertificateAuthorities =>
        Set<PlatformCertificateAuthorityEntity>();

    /// <summary>Dedicated Agent-facing mTLS intermediate CA and key-protection metadata (<c>agent_identity_certificate_authorities</c>).</summary>
    public DbSet<AgentIdentityCertificateAuthorityEntity> AgentIdentityCertificateAuthorities =>
        Set<AgentIdentityCertificateAuthorityEntity>();

    /// <summary>Issued mTLS client certificates for agents (<c>agent_credentials</c>).</summary>
    public DbSet<AgentCredentialEntity> AgentCredentials => Set<AgentCredentialEntity>();

    /// <summary>Pre-registration enrollment tokens (<c>agent_enrollment_tokens</c>).</summary>
    public DbSet<AgentEnrollmentTokenEntity> AgentEnrollmentTokens => Set<AgentEnrollmentTokenEntity>();

    /// <summary>Dynamic agent group definitions (<c>agent_groups</c>).</summary>
    public DbSet<AgentGroupEntity> AgentGroups => Set<AgentGroupEntity>();

    /// <summary>Dynamic agent group membership criteria (<c>agent_group_conditions</c>).</summary>
    public DbSet<AgentGroupConditionEntity> AgentGroupConditions => Set<AgentGroupConditionEntity>();

    /// <summary>Manual agent group membership overrides (<c>agent_group_agents</c>).</summary>
    public DbSet<AgentGroupAgentEntity> AgentGroupAgents => Set<AgentGroupAgentEntity>();

    /// <summary>Point-in-time per-cert agent observations (<c>agent_observations</c>).</summary>
    public DbSet<AgentObservationEntity> AgentObservations => Set<AgentObservationEntity>();

    /// <summary>Latest active operational problems reported by an agent (<c>agent_operational_issues</c>).</summary>
    public DbSet<AgentOperationalIssueEntity> AgentOperationalIssues => Set<AgentOperationalIssueEntity>();

    /// <summary>Saved certificate policy templates (<c>certificate_policies</c>).</summary>
    public DbSet<CertificatePolicyEntity> CertificatePolicies => Set<CertificatePolicyEntity>();

    /// <summary>Saved certificate policy ACL grants (<c>certificate_policy_grants</c>).</summary>
    public DbSet<CertificatePolicyGrantEntity> CertificatePolicyGrants => Set<CertificatePolicyGrantEntity>();

    /// <summary>Certificate issuance requests (<c>certificate_requests</c>).</summary>
    public DbSet<CertificateRequestEntity> CertificateRequests => Set<CertificateRequestEntity>();

    /// <summary>Issued certificates (<c>certificates</c>).</summary>
    public DbSet<CertificateEntity> Certificates => Set<CertificateEntity>();

    /// <summary>CA profiles (<c>ca_profiles</c>).</summary>
    public DbSet<CaProfileEntity> CaProfiles => Set<CaProfileEntity>();

    /// <summary>CA profile backends (<c>ca_profile_backends</c>).</summary>
    public DbSet<CaProfileBackendEntity> CaProfileBackends => Set<CaProfileBackendEntity>();

    /// <summary>Certificate CA state (<c>certificate_ca_states</c>).</summary>
    public DbSet<CertificateCaStateEntity> CertificateCaStates => Set<CertificateCaStateEntity>();

    /// <summary>Persisted domain registration progress (<c>domain_registration_states</c>).</summary>
    public DbSet<DomainRegistrationStateEntity> DomainRegistrationStates => Set<DomainRegistrationStateEntity>();

    /// <summary>Persisted registry DNSSEC readiness (<c>domain_dnssec_states</c>).</summary>
    public DbSet<DomainDnssecStateEntity> DomainDnssecStates => Set<DomainDnssecStateEntity>();

    /// <summary>Durable operator alarm rows (<c>operator_alarms</c>).</summary>
    public DbSet<OperatorAlarmEntity> OperatorAlarms => Set<OperatorAlarmEntity>();

    /// <summary>Atlas PoP regions (<c>atlas_regions</c>).</summary>
    public DbSet<AtlasRegionEntity> AtlasRegions => Set<AtlasRegionEntity>();

    /// <summary>Atlas PoP catalogue (<c>atlas_pops</c>).</summary>
    public DbSet<AtlasPopEntity> AtlasPops => Set<AtlasPopEntity>();

    /// <summary>Atlas subnet / BGP hints without PoP assignment (<c>atlas_subnets</c>).</summary>
    public DbSet<AtlasSubnetEntity> AtlasSubnets => Set<AtlasSubnetEntity>();

    /// <summary>Monitored targets for geo-reference probing (<c>atlas_geo_reference_targets</c>).</summary>
    public DbSet<AtlasGeoReferenceTargetEntity> AtlasGeoReferenceTargets => Set<AtlasGeoReferenceTargetEntity>();

    /// <summary>Agent measurement mesh profiles (<c>atlas_agent_mesh_profiles</c>).</summary>
    public DbSet<AtlasAgentMeshProfileEntity> AtlasAgentMeshProfiles => Set<AtlasAgentMeshProfileEntity>();

    /// <summary>Latest agent inventory per node (<c>atlas_agent_network_inventories</c>).</summary>
    public DbSet<AtlasAgentNetworkInventoryEntity> AtlasAgentNetworkInventories => Set<AtlasAgentNetworkInventoryEntity>();

    /// <summary>Atlas incidents (<c>atlas_incidents</c>).</summary>
    public DbSet<AtlasIncidentEntity> AtlasIncidents => Set<AtlasIncidentEntity>();

    /// <summary>Revision rows for measurement plans (<c>atlas_measurement_plan_revisions</c>).</summary>
    public DbSet<AtlasMeasurementPlanRevisionEntity> AtlasMeasurementPlanRevisions => Set<AtlasMeasurementPlanRevisionEntity>();

    /// <summary>Per-IP Team Cymru ASN enrichment cache (<c>atlas_asn_enrichment_caches</c>).</summary>
    public DbSet<AtlasAsnEnrichmentCacheEntity> AtlasAsnEnrichmentCaches => Set<AtlasAsnEnrichmentCacheEntity>();

    /// <summary>Hop geolocation cache for mesh inference (<c>atlas_traceroute_hop_geos</c>).</summary>
    public DbSet<AtlasTracerouteHopGeoEntity> AtlasTracerouteHopGeos => Set<AtlasTracerouteHopGeoEntity>();

    /// <summary>Per-IP triangulation contributors (<c>atlas_triangulation_contributor_best_rtts</c>).</summary>
    public DbSet<AtlasTriangulationContributorBestRttEntity> AtlasTriangulationContributorBestRtts =>
        Set<AtlasTriangulationContributorBestRttEntity>();

    /// <summary>RIPE Atlas anchor cache (<c>atlas_ripe_measurements</c>).</summary>
    public DbSet<AtlasRipeMeasurementEntity> AtlasRipeMeasurements => Set<AtlasRipeMeasurementEntity>();

    /// <summary>Alrelio cloud hosts (<c>cloud_hosts</c>).</summary>
    public DbSet<AlreLio.Shared.Persistence.Cloud.CloudHostEntity> CloudHosts =>
        Set<AlreLio.Shared.Persistence.Cloud.CloudHostEntity>();
}
