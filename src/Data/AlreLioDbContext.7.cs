/*
 * Part of the Entity Framework Core context: it exposes the sets for DNS, mail, task, certificate,
 * agent, tenant and cluster entities, and holds static helpers that each map one entity type to a
 * snake_case table with its column names, length limits, keys, relationships and delete rules. EF
 * Core assigns the DbSet properties when the context is created, so the non-nullable warning
 * CS8618 is turned off for the file and turned back on at its end. Each Configure helper works
 * only on the builder it is given and keeps no state.
 */
#pragma warning disable CS8618

using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Agent;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using AlreLio.Shared.Kmc.Persistence;
using AlreLio.Shared.Persistence.CentralCertificate;
using AlreLio.Shared.Persistence.CentralCertificate.Entities;
using AlreLio.Shared.Persistence.Tenant;

namespace AlreLio.Data;

public sealed partial class AlreLioDbContext : DbContext
{
	public DbSet<DNSProviderEntity> DNSProviders { get; set; }
	public DbSet<DKIMSigningDomainEntity> DKIMSigningDomains { get; set; }
	public DbSet<DKIMSelektorEntity> DKIMSelektoren { get; set; }
	public DbSet<ACMEProfileEntity> ACMEProfiles { get; set; }
	public DbSet<AgentConnectionEntity> AgentConnections { get; set; }
	public DbSet<TenantEntity> Tenants { get; set; }
	public DbSet<MailIdentityEntity> MailIdentities { get; set; }
	public DbSet<MailBoxEntity> MailBoxes { get; set; }
	public DbSet<MailTransportRouteEntity> MailTransportRoutes { get; set; }
	public DbSet<MailLiveEventEntity> MailLiveEvents { get; set; }
	public DbSet<AlreLio.Shared.Persistence.Catalogue.AlreLioTaskEntity> AlreLioTasks { get; set; }
	public DbSet<AlreLio.Shared.Persistence.Catalogue.AlreLioTaskLogEntryEntity> AlreLioTaskLogEntries { get; set; }
	public DbSet<AlreLio.Shared.Persistence.Catalogue.AlreLioTaskMetricSeriesEntity> AlreLioTaskMetricSeries { get; set; }
	public DbSet<AlreLio.Shared.Persistence.Catalogue.ServerWideSettingEntity> ServerWideSettings { get; set; }
	public DbSet<AlreLio.Shared.Persistence.Catalogue.EncryptedSecretEntity> EncryptedSecrets { get; set; }

	public DbSet<CentralCertificateEntity> CentralCertificates { get; set; }

	public DbSet<CentralCertificateCorrelationEntity> CentralCertificateCorrelations { get; set; }

	public DbSet<AlreLio.Shared.Kmc.Persistence.KmcRuntimeMailAuthorityTargetEntity>
		KmcRuntimeMailAuthorityTargets { get; set; }

	public DbSet<RouteTemplateEntity> RouteTemplates { get; set; }

	public DbSet<RouteContextMappingEntity> RouteContextMappings { get; set; }

	public DbSet<AgentEnrollmentEntity> AgentEnrollments { get; set; }
	public DbSet<AgentCertificateEntity> AgentCertificates { get; set; }

	public DbSet<ClusterMemberStatusEntity> ClusterMemberStatus { get; set; }

	public DbSet<AlreLio.Shared.Kmc.Persistence.KmcClusterServerEntity> ClusterServerCatalog { get; set; }
	public DbSet<AlreLio.Shared.Kmc.Persistence.KmcClusterEntity> ClusterCatalog { get; set; }
	public DbSet<AlreLio.Shared.Kmc.Persistence.ExternalGatewayEntity> ExternalGatewayCatalog { get; set; }
	public DbSet<AlreLio.Shared.Kmc.Persistence.CrossSiteTapEntity> CrossSiteTapCatalog { get; set; }

	/// <summary>
	/// Maps one DNS record change queued under a sync apply. The two foreign keys cascade, so
	/// deleting either the sync apply or the DNS provider deletes its queued operations. The
	/// composite index on (State, IdDNSProvider) serves lookups that filter by state and provider
	/// together.
	/// </summary>
	private static void ConfigureDNSZoneApplyOp(EntityTypeBuilder<DNSZoneApplyOpEntity> e)
	{
		e.ToTable("dns_zone_apply_op");
		e.HasKey(x => x.Id);
		e.Property(x => x.Id).HasColumnName("id");
		e.Property(x => x.IdDNSSyncApply).HasColumnName("dns_sync_apply_id");
		e.Property(x => x.IdDNSDomain).HasColumnName("dns_domain_id");
		e.Property(x => x.IdDNSProvider).HasColumnName("dns_provider_id");
		e.Property(x => x.RrsetName).HasColumnName("rrset_name").HasMaxLength(512).IsRequired();
		e.Property(x => x.RrsetType).HasColumnName("rrset_type").HasMaxLength(32).IsRequired();
		e.Property(x => x.ValueContent).HasColumnName("value_content").HasMaxLength(4096).IsRequired();
		e.Property(x => x.TtlSeconds).HasColumnName("ttl_seconds");
		// OpType and State are stored through the converters returned by the two converter
		// helpers, and the stored value has a 16-character column limit, so every converted value
		// must fit in 16 characters.
		e.Property(x => x.OpType).HasColumnName("op_type").HasMaxLength(16)
			.HasConversion(DNSZoneApplyOpTypeConverter()).IsRequired();
		e.Property(x => x.State).HasColumnName("state").HasMaxLength(16)
			.HasConversion(DNSZoneApplyOpStateConverter()).IsRequired();
		e.Property(x => x.AttemptCount).HasColumnName("attempt_count");
		// LastError and the three timestamps after CreatedAt are not marked required, so whether
		// they allow null depends on their CLR types.
		e.Property(x => x.LastError).HasColumnName("last_error").HasMaxLength(2048);
		e.Property(x => x.CreatedAt).HasColumnName("created_at");
		e.Property(x => x.UpdatedAt).HasColumnName("updated_at");
		e.Property(x => x.CompletedAt).HasColumnName("completed_at");
		e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
		e.HasOne(x => x.DNSSyncApply)
			.WithMany(x => x.ZoneApplyOps)
			.HasForeignKey(x => x.IdDNSSyncApply)
			.OnDelete(DeleteBehavior.Cascade);
		e.HasOne(x => x.DNSProvider)
			.WithMany()
			.HasForeignKey(x => x.IdDNSProvider)
			.OnDelete(DeleteBehavior.Cascade);
		e.HasIndex(x => new { x.State, x.IdDNSProvider });
		// Global query filter: an operation whose provider has a non-null DeletedAt disappears
		// from every query on this set unless the query calls IgnoreQueryFilters. Because the
		// filter goes through the DNSProvider navigation, EF joins to the provider table to
		// evaluate it.
		e.HasQueryFilter(x => x.DNSProvider.DeletedAt == null);
	}

	/// <summary>
	/// Maps the ordered log lines of a task. Each line is deleted with its task through the cascade
	/// rule.
	/// </summary>
	private static void ConfigureAlreLioTaskLogEntry(EntityTypeBuilder<AlreLioTaskLogEntryEntity> e)
	{
		e.ToTable("alrelio_task_log_entry");
		e.HasKey(x => x.Id);
		e.Property(x => x.Id).HasColumnName("id");
		e.Property(x => x.IdAlreLioTask).HasColumnName("id_alrelio_task");
		e.Property(x => x.Sequence).HasColumnName("sequence");
		e.Property(x => x.Kind).HasColumnName("kind").HasMaxLength(16).IsRequired();
		e.Property(x => x.Text).HasColumnName("text").HasMaxLength(8192).IsRequired();
		e.Property(x => x.CreatedAtUtc).HasColumnName("created_at_utc");
		// The unique index allows each Sequence value only once per task; for example, a second
		// entry with task 7 and sequence 3 makes SaveChanges fail with a database error.
		e.HasIndex(x => new { x.IdAlreLioTask, x.Sequence }).IsUnique();
		e.HasOne(x => x.AlreLioTask)
			.WithMany()
			.HasForeignKey(x => x.IdAlreLioTask)
			.OnDelete(DeleteBehavior.Cascade);
	}

	/// <summary>
	/// Maps the platform root certificate. The certificate is stored as DER bytes, and its SHA-256
	/// thumbprint gets 64 characters, which is a 32-byte digest written as hex.
	/// </summary>
	private static void ConfigurePlatformCertificateAuthority(EntityTypeBuilder<PlatformCertificateAuthorityEntity> e)
	{
		e.ToTable("platform_certificate_authority");
		e.HasKey(x => x.Id);
		e.Property(x => x.Id).HasColumnName("id");
		e.Property(x => x.DistinguishedName).HasColumnName("distinguished_name").HasMaxLength(512).IsRequired();
		e.Property(x => x.ThumbprintSha256).HasColumnName("thumbprint_sha256").HasMaxLength(64).IsRequired();
		e.Property(x => x.CertificateDer).HasColumnName("certificate_der").IsRequired();
		e.Property(x => x.NotBeforeUtc).HasColumnName("not_before").IsRequired();
		e.Property(x => x.NotAfterUtc).HasColumnName("not_after").IsRequired();
		e.Property(x => x.IdCaKeySecret).HasColumnName("id_ca_key_secret");
		e.Property(x => x.CreatedAtUtc).HasColumnName("created_at").IsRequired();
		// Restrict means deleting an encrypted secret that a CA row still references fails, rather
		// than removing the CA along with it.
		e.HasOne(x => x.CaKeySecret)
			.WithMany()
			.HasForeignKey(x => x.IdCaKeySecret)
			.OnDelete(DeleteBehavior.Restrict);
	}

	/// <summary>
	/// Same column layout as the platform CA, plus IdPlatformCa linking the issuing platform CA.
	/// </summary>
	private static void ConfigureAgentIdentityCertificateAuthority(EntityTypeBuilder<AgentIdentityCertificateAuthorityEntity> e)
	{
		e.ToTable("agent_identity_certificate_authority");
		e.HasKey(x => x.Id);
		e.Property(x => x.Id).HasColumnName("id");
		e.Property(x => x.DistinguishedName).HasColumnName("distinguished_name").HasMaxLength(512).IsRequired();
		e.Property(x => x.ThumbprintSha256).HasColumnName("thumbprint_sha256").HasMaxLength(64).IsRequired();
		e.Property(x => x.CertificateDer).HasColumnName("certificate_der").IsRequired();
		e.Property(x => x.NotBeforeUtc).HasColumnName("not_before").IsRequired();
		e.Property(x => x.NotAfterUtc).HasColumnName("not_after").IsRequired();
		e.Property(x => x.IdCaKeySecret).HasColumnName("id_ca_key_secret");
		e.Property(x => x.IdPlatformCa).HasColumnName("id_platform_ca");
		e.Property(x => x.CreatedAtUtc).HasColumnName("created_at").IsRequired();
		e.HasOne(x => x.CaKeySecret)
			.WithMany()
			.HasForeignKey(x => x.IdCaKeySecret)
			.OnDelete(DeleteBehavior.Restrict);
		// With both links set to Restrict, neither the platform CA nor the key secret can be
		// deleted while an agent identity CA row points to it.
		e.HasOne(x => x.PlatformCa)
			.WithMany()
			.HasForeignKey(x => x.IdPlatformCa)
			.OnDelete(DeleteBehavior.Restrict);
	}
}

#pragma warning restore CS8618
