using AlreLio.Shared.Configuration;
using AlreLio.Shared.Logging;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Payloads;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace AlreLio.Data;

public sealed partial class AlreLioDbContext : DbContext
{
    /// <summary>
    /// Any value outside the four named kinds is stored as "unknown", so writing it and reading it
    /// back gives Unknown.
    /// </summary>
    private static string AgentAttestationStatusToDb(AgentAttestationStatusKind value) =>
        value switch
        {
            AgentAttestationStatusKind.Unknown => "unknown",
            AgentAttestationStatusKind.NotRequired => "not_required",
            AgentAttestationStatusKind.Passed => "passed",
            AgentAttestationStatusKind.Failed => "failed",
            _ => "unknown"
        };

    /// <summary>
    /// Unrecognised or differently cased text reads back as Unknown instead of throwing, so a
    /// stored string that changes case is silently downgraded.
    /// </summary>
    private static AgentAttestationStatusKind AgentAttestationStatusFromDb(string value) =>
        value switch
        {
            "unknown" => AgentAttestationStatusKind.Unknown,
            "not_required" => AgentAttestationStatusKind.NotRequired,
            "passed" => AgentAttestationStatusKind.Passed,
            "failed" => AgentAttestationStatusKind.Failed,
            _ => AgentAttestationStatusKind.Unknown
        };

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<DNSDomainEntity>(e =>
        {
            e.ToTable("dns_domain");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.DNSName).HasColumnName("dns_name").HasMaxLength(512).IsRequired();
            e.Property(x => x.Email).HasColumnName("email").HasMaxLength(512);
            e.Property(x => x.DesiredStateRevision).HasColumnName("desired_state_revision").IsRequired();
            e.Property(x => x.IdRegistrarProvider).HasColumnName("registrar_provider_id");

            // Domain names are unique across all rows; a second insert of the same dns_name fails
            // at the database.
            e.HasIndex(x => x.DNSName).IsUnique();
            e.HasIndex(x => x.IdRegistrarProvider);

            // Removing a registrar clears the link on its domains instead of deleting them, so
            // IdRegistrarProvider must stay nullable.
            e.HasOne(x => x.RegistrarProvider)
                .WithMany()
                .HasForeignKey(x => x.IdRegistrarProvider)
                .OnDelete(DeleteBehavior.SetNull);

            // Delete child records and certificates with the DNSDomain (CASCADE)
            e.HasMany(x => x.Records)
                .WithOne(x => x.DNSDomain)
                .HasForeignKey(x => x.IdDNSDomain)
                .OnDelete(DeleteBehavior.Cascade);

            // Certificates are removed together with their domain, just like records.
            e.HasMany(x => x.Certificates)
                .WithOne(x => x.DNSDomain)
                .HasForeignKey(x => x.IdDNSDomain)
                .OnDelete(DeleteBehavior.Cascade);
        });


        b.Entity<DNSProviderEntity>(e =>
        {
            e.ToTable("dns_provider");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            // The enum member name is stored as text, so renaming a member leaves existing rows
            // unreadable; names must fit in 32 characters.
            e.Property(x => x.ProviderType).HasColumnName("provider_type").HasConversion<string>().HasMaxLength(32).IsRequired();
            e.Property(x => x.Name).HasColumnName("name").HasMaxLength(256);
            e.Property(x => x.ServerAddress).HasColumnName("server_address").HasMaxLength(512);
            // The stored text comes from PersistProviderCapabilityKind and must fit in 16
            // characters; ParseProviderCapabilityKind must accept every string it writes.
            var capabilityKindConverter = new ValueConverter<DNSProviderControlCapabilityKind, string>(
                v => AlreLioDbContext.PersistProviderCapabilityKind(v),
                v => AlreLioDbContext.ParseProviderCapabilityKind(v));
            e.Property(x => x.CapabilityKind)
                .HasColumnName("capability_kind")
                .HasMaxLength(16)
                .HasConversion(capabilityKindConverter)
                .IsRequired();
            e.Property(x => x.RndcPort).HasColumnName("rndc_port");
            e.Property(x => x.TsigAlgorithm).HasColumnName("tsig_algorithm").HasMaxLength(64);
            e.Property(x => x.TsigKeyName).HasColumnName("tsig_key_name").HasMaxLength(256);
            e.Property(x => x.IdEncryptedSecret).HasColumnName("credential_secret_id");
            e.Property(x => x.LastSyncedAtUtc).HasColumnName("last_synced_at");
            e.Property(x => x.LastSyncAttemptAtUtc).HasColumnName("last_sync_attempt_at");
            var providerSyncStatusConverter = new ValueConverter<DNSProviderSyncStatus, string>(
                v => AlreLioDbContext.PersistExternalSyncStatus(v),
                v => AlreLioDbContext.ParseExternalSyncStatus(v));
            e.Property(x => x.ExternalSyncStatus)
                .HasColumnName("external_sync_status")
                .HasMaxLength(16)
                .HasConversion(providerSyncStatusConverter)
                .IsRequired();
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");

            // Deleting the secret clears credential_secret_id and keeps the provider.
            e.HasOne(x => x.CredentialSecret)
                .WithMany()
                .HasForeignKey(x => x.IdEncryptedSecret)
                .OnDelete(DeleteBehavior.SetNull);
            // Deleting a provider row keeps its records and clears their IdDNSProvider, so
            // IdDNSProvider must stay nullable.
            e.HasMany(x => x.SourcedRecords)
                .WithOne(x => x.SourceProvider)
                .HasForeignKey(x => x.IdDNSProvider)
                .OnDelete(DeleteBehavior.SetNull);

            // Soft-deleted providers drop out of every query on this context, including navigation
            // loads such as SourceProvider; reads that must see deleted rows need
            // IgnoreQueryFilters.
            e.HasQueryFilter(x => x.DeletedAt == null);
        });

        b.Entity<RegistrarProviderEntity>(e =>
        {
            e.ToTable("registrar_provider");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            // The stored text is the JSON value from RegistrarProviderTypeJsonConverter, so the
            // database and JSON payloads share one spelling, limited to 32 characters.
            e.Property(x => x.ProviderType).HasColumnName("provider_type").HasConversion(
                v => RegistrarProviderTypeJsonConverter.ToJsonValue(v),
                v => RegistrarProviderTypeJsonConverter.Parse(v)
            )
                .HasMaxLength(32).IsRequired();
            e.Property(x => x.Name).HasColumnName("name").HasMaxLength(256);
            e.Property(x => x.ResellerUsername).HasColumnName("reseller_username").HasMaxLength(256).IsRequired();
            e.Property(x => x.EnvironmentKind).HasColumnName("environment_kind").HasMaxLength(16).IsRequired();
            e.Property(x => x.ServerAddress).HasColumnName("server_address").HasMaxLength(512);
            e.Property(x => x.IdEncryptedSecret).HasColumnName("credential_secret_id");
            e.Property(x => x.LastDomainsSyncAtUtc).HasColumnName("last_domains_sync_at_utc");
            e.Property(x => x.NextDomainsSyncAtUtc).HasColumnName("next_domains_sync_at_utc");
            // Same status converter as dns_provider, so domains_sync_status and
            // external_sync_status share one set of stored strings and one 16 character limit.
            var registrarSyncStatusConverter = new ValueConverter<DNSProviderSyncStatus, string>(
                v => AlreLioDbContext.PersistExternalSyncStatus(v),
                v => AlreLioDbContext.ParseExternalSyncStatus(v));
            // Any persisted status string must fit in 16 characters or the write fails.
            e.Property(x => x.DomainsSyncStatus).HasColumnName("domains_sync_status").HasMaxLength(16).HasConversion(registrarSyncStatusConverter).IsRequired();
            e.Property(x => x.DomainsSyncError).HasColumnName("domains_sync_error").HasMaxLength(2048);
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            e.HasOne(x => x.CredentialSecret)
                .WithMany()
                .HasForeignKey(x => x.IdEncryptedSecret)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasQueryFilter(x => x.DeletedAt == null);
        });
    }
}
