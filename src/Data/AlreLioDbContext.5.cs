/*
 * Maps the catalogue entities to snake_case relational tables through EF Core's fluent API.
 * OnModelCreating covers DNS providers, DNS domains and the links between them, managed
 * certificates, encrypted secrets, licensing install and hub binding records, and audit log rows.
 * Providers, domains, links and certificates use a soft-delete pattern. A nullable deleted_at
 * column feeds both a global query filter and filtered unique indexes, so a deleted row's name or
 * key pair can be used again. Certificate key custody and algorithm columns go through custom
 * converters declared elsewhere in this partial class.
 */
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data;

public sealed partial class AlreLioDbContext : DbContext
{
    /// <summary>
    /// Options are passed unchanged to DbContext, so the provider and connection come entirely from
    /// the caller's configuration.
    /// </summary>
    public AlreLioDbContext(DbContextOptions<AlreLioDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// EF Core runs this while building the model, normally once per context type, and then caches
    /// the result. Edits here change the schema that migrations expect.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<DNSProviderEntity>(e =>
        {
            e.ToTable("dns_provider");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.Name).HasColumnName("name").HasMaxLength(256).IsRequired();
            // HasConversion<string>() stores the enum member name, not its number. Renaming a
            // member leaves existing rows unreadable unless the data is migrated as well.
            e.Property(x => x.Vendor).HasColumnName("vendor").HasConversion<string>().HasMaxLength(64).IsRequired();
            e.Property(x => x.ConfigurationJson).HasColumnName("configuration_json").IsRequired();
            e.Property(x => x.CredentialReference).HasColumnName("credential_reference").HasMaxLength(512);
            e.Property(x => x.CreatedAt).HasColumnName("created_at").IsRequired();
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            // The filter is raw SQL that names the column, so renaming deleted_at above means
            // editing this string too. With the filter, a provider named X can be soft-deleted and
            // a new X inserted, while two live rows named X are rejected.
            e.HasIndex(x => x.Name).IsUnique().HasFilter("deleted_at IS NULL");
            // Every LINQ query on this set hides soft-deleted rows unless it calls
            // IgnoreQueryFilters. Reads of deleted records for restore or audit need that call.
            e.HasQueryFilter(x => x.DeletedAt == null);
        });

        modelBuilder.Entity<DNSDomainEntity>(e =>
        {
            e.ToTable("dns_domain");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.Domain).HasColumnName("domain").HasMaxLength(512).IsRequired();
            e.Property(x => x.IsIdn).HasColumnName("is_idn").IsRequired();
            e.Property(x => x.UnicodeDomain).HasColumnName("unicode_domain").HasMaxLength(512);
            e.Property(x => x.CreatedAt).HasColumnName("created_at").IsRequired();
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            e.HasIndex(x => x.Domain).IsUnique().HasFilter("deleted_at IS NULL");
            e.HasQueryFilter(x => x.DeletedAt == null);
        });

        // Stores the many-to-many relation as an explicit entity with its own Id and soft-delete
        // column instead of an implicit join table.
        modelBuilder.Entity<DNSDomainProviderLinkEntity>(join =>
        {
            join.ToTable("dns_domain_dns_provider");
            join.HasKey(l => l.Id);
            join.Property(l => l.Id).HasColumnName("id");
            join.Property(l => l.IdDNSDomain).HasColumnName("dns_domain_id");
            join.Property(l => l.IdDNSProvider).HasColumnName("dns_provider_id");
            join.Property(l => l.CreatedAt).HasColumnName("created_at").IsRequired();
            join.Property(l => l.DeletedAt).HasColumnName("deleted_at");
            // Cascade acts only on real row deletes. Setting DeletedAt on a domain does not touch
            // its links, so those links stay live unless they are soft-deleted too.
            join.HasOne(l => l.DNSDomain)
                .WithMany(d => d.ProviderLinks)
                .HasForeignKey(l => l.IdDNSDomain)
                .OnDelete(DeleteBehavior.Cascade);
            join.HasOne(l => l.DNSProvider)
                .WithMany(p => p.DomainLinks)
                .HasForeignKey(l => l.IdDNSProvider)
                .OnDelete(DeleteBehavior.Cascade);
            // A domain and provider pair can have only one live link. Once that link is
            // soft-deleted, the same pair can be linked again.
            join.HasIndex(l => new { l.IdDNSDomain, l.IdDNSProvider })
                .IsUnique()
                .HasFilter("deleted_at IS NULL");
            // The composite index above leads with dns_domain_id, so lookups by provider alone
            // need this separate index.
            join.HasIndex(l => l.IdDNSProvider);
            join.HasQueryFilter(l => l.DeletedAt == null);
        });

        modelBuilder.Entity<ManagedCertificateEntity>(e =>
        {
            e.ToTable("managed_certificate");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.IdDNSDomain).HasColumnName("dns_domain_id");
            e.Property(x => x.PrimaryDNSName).HasColumnName("primary_dns_name").HasMaxLength(512).IsRequired();
            e.Property(x => x.SubjectAlternativeNamesJson).HasColumnName("subject_alternative_names_json").IsRequired();
            e.Property(x => x.KeySource)
                .HasColumnName("key_source")
                .HasConversion<string>()
                .HasMaxLength(32)
                .IsRequired();
            // Reads and writes go through PersistCertificateKeyCustody and
            // ParseCertificateKeyCustody, so the stored text is whatever those helpers produce.
            // The database default applies to rows inserted without a value, including rows added
            // by migrations.
            e.Property(x => x.KeyCustody)
                .HasColumnName("key_custody")
                .HasConversion(
                    v => PersistCertificateKeyCustody(v),
                    v => ParseCertificateKeyCustody(v))
                .HasMaxLength(32)
                .HasDefaultValue(CertificateKeyCustodyKind.AutomationRcmdb)
                .IsRequired();
            // Follows the same pattern as key custody. Stored strings must stay within 32
            // characters, and the parse helper must accept every value already in the table.
            e.Property(x => x.KeyAlgorithm)
                .HasColumnName("key_algorithm")
                .HasConversion(
                    v => PersistCertificateKeyAlgorithm(v),
                    v => ParseCertificateKeyAlgorithm(v))
                .HasMaxLength(32)
                .HasDefaultValue(CertificateKeyAlgorithmKind.RsaPkcs1)
                .IsRequired();
            e.Property(x => x.IdCaProfile).HasColumnName("id_ca_profile");
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            // A primary DNS name is unique per domain among live certificates only. The same name
            // under two different domains is allowed.
            e.HasIndex(x => new { x.IdDNSDomain, x.PrimaryDNSName })
                .IsUnique()
                .HasFilter("deleted_at IS NULL");
            // WithMany() with no argument leaves CA profiles without a navigation back to their
            // certificates. SetNull means deleting a profile clears id_ca_profile, so that column
            // must stay nullable.
            e.HasOne(x => x.CaProfile)
                .WithMany()
                .HasForeignKey(x => x.IdCaProfile)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasQueryFilter(x => x.DeletedAt == null);
        });

        // This entity has no deleted_at column or query filter, so every query returns every row.
        modelBuilder.Entity<EncryptedSecretEntity>(e =>
        {
            e.ToTable("encrypted_secret");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.TenantId).HasColumnName("tenant_id").HasMaxLength(256).IsRequired();
            e.Property(x => x.SecretType).HasColumnName("secret_type").HasMaxLength(128).IsRequired();
            e.Property(x => x.KeyReference).HasColumnName("key_reference").HasMaxLength(512).IsRequired();
            e.Property(x => x.AlgorithmVersion).HasColumnName("algorithm_version");
            e.Property(x => x.Nonce).HasColumnName("nonce");
            e.Property(x => x.Aad).HasColumnName("aad");
            e.Property(x => x.Ciphertext).HasColumnName("ciphertext");
            e.Property(x => x.Tag).HasColumnName("tag");
            // Unlike the soft-deleted tables, this unique index has no filter. A key reference can
            // appear in only one row, ever.
            e.HasIndex(x => x.KeyReference).IsUnique();
        });

        modelBuilder.Entity<LicensingInstallEntity>(e =>
        {
            e.ToTable("licensing_install");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.ProductInstanceId).HasColumnName("product_instance_id").IsRequired();
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at").IsRequired();
        });

        // Each of the three secret foreign keys points at encrypted_secret, and each has its own
        // navigation.
        modelBuilder.Entity<LicensingHubBindingEntity>(e =>
        {
            e.ToTable("licensing_hub_binding");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.IdSubscription).HasColumnName("id_subscription").IsRequired();
            e.Property(x => x.ProductSlug).HasColumnName("product_slug").HasMaxLength(128).IsRequired();
            e.Property(x => x.HubInstanceId).HasColumnName("hub_instance_id").HasMaxLength(256).IsRequired();
            e.Property(x => x.BoundAtUtc).HasColumnName("bound_at").IsRequired();
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            e.Property(x => x.IdLicenseAttachTokenSecret).HasColumnName("id_license_attach_token_secret");
            e.Property(x => x.IdHubCredentialSecret).HasColumnName("id_hub_credential_secret");
            e.Property(x => x.IdLicenseAssertionSecret).HasColumnName("id_license_assertion_secret");
            // A subscription can have at most one live hub binding. A soft-deleted binding does
            // not block a new one.
            e.HasIndex(x => x.IdSubscription)
                .IsUnique()
                .HasFilter("deleted_at IS NULL");
            // Restrict stops an encrypted_secret row from being deleted while a binding, including
            // a soft-deleted one, still references it. Clear the reference or delete the binding
            // first.
            e.HasOne(x => x.LicenseAttachTokenSecret)
                .WithMany()
                .HasForeignKey(x => x.IdLicenseAttachTokenSecret)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.HubCredentialSecret)
                .WithMany()
                .HasForeignKey(x => x.IdHubCredentialSecret)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.LicenseAssertionSecret)
                .WithMany()
                .HasForeignKey(x => x.IdLicenseAssertionSecret)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // Audit rows have no soft delete and no query filter.
        modelBuilder.Entity<KmcAuditLogEntity>(e =>
        {
            e.ToTable("kmc_audit_log");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.TimestampUtc).HasColumnName("timestamp_utc");
            e.Property(x => x.RequestingService).HasColumnName("requesting_service").HasMaxLength(256).IsRequired();
            e.Property(x => x.TenantId).HasColumnName("tenant_id").HasMaxLength(256).IsRequired();
            e.Property(x => x.Operation).HasColumnName("operation").HasMaxLength(64).IsRequired();
            e.Property(x => x.TargetObject).HasColumnName("target_object").HasMaxLength(1024).IsRequired();
            e.Property(x => x.AuthorizationResult).HasColumnName("authorization_result").HasMaxLength(64).IsRequired();
            e.Property(x => x.CorrelationId).HasColumnName("correlation_id").HasMaxLength(64);
            // Indexing the timestamp supports queries that filter or sort audit entries by time.
            e.HasIndex(x => x.TimestampUtc);
        });
    }
}
