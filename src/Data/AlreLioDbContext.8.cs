/*
 * Builds the EF Core model for the AlreLio catalogue on one shared ModelBuilder. Agent, agent
 * group and CA profile backend tables are mapped inline, with snake_case columns, enums stored as
 * text, soft-delete query filters and name uniqueness limited to live rows. The other entities are
 * mapped by separate configuration classes applied to the same builder. The partial
 * OnModelCreating* methods called at the end map the rest.
 */
using AlreLio.Shared.Persistence.Admin;
using System.Text.Json;
using AlreLio.Kmc;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.EnrollmentTokens;
using AlreLio.Shared.Persistence.Trust;
using AlreLio.Data.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

/// <summary>
/// Single EF Core <see cref="DbContext"/> for the AlreLio Postgres catalogue (all persistence entities live here).
/// </summary>
namespace AlreLio.Data;

public sealed partial class AlreLioDbContext : DbContext
{
    /// <summary>
    /// Creates a context from ambient <see cref="DbContextOptions{TContext}"/> (see DI registration in the AlreLio API).
    /// </summary>
    public AlreLioDbContext(DbContextOptions<AlreLioDbContext> options)
        : base(options)
    {
    }

    /// <summary>Maps <see cref="AlreLio.Shared.Persistence.Catalogue.AgentEntity"/> to the <c>agent</c> table.</summary>
    public DbSet<AgentEntity> Agents => Set<AgentEntity>();

    /// <summary>
    /// Configures EF Core for AlreLio catalogue entities.
    /// </summary>
    /// <remarks>
    /// Uses snake_case column names.
    /// </remarks>
    /// <param name="modelBuilder">Model builder.</param>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Short alias for the builder. Every configuration call below registers on this same
        // instance.
        var s = modelBuilder;

        // EnumToStringConverter stores each enum member's name as text. Renaming a member
        // therefore stops existing rows from matching, and a name longer than the column's
        // HasMaxLength no longer fits.
        ValueConverter<AgentAccessStatus, string> clientStatusConverter = new EnumToStringConverter<AgentAccessStatus>();
        ValueConverter<AgentGroupKind, string> groupKindConverter = new EnumToStringConverter<AgentGroupKind>();
        ValueConverter<AgentGroupConditionMode, string> conditionModeConverter = new EnumToStringConverter<AgentGroupConditionMode>();

        // Agent / client catalogue: agent, membership, group, mapping, engine/type state.
        s.Entity<AgentEntity>(e =>
        {
            e.ToTable("agent");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.Name).HasColumnName("name").HasMaxLength(256).IsRequired();
            e.Property(x => x.Description).HasColumnName("description").HasMaxLength(1024);
            e.Property(x => x.Status).HasColumnName("status").HasMaxLength(16).HasConversion(clientStatusConverter).IsRequired();
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at").IsRequired();
            e.Property(x => x.LastSeenAtUtc).HasColumnName("last_seen_at_utc");
            // 45 characters is enough for the longest textual IPv6 address, including the
            // IPv4-mapped form.
            e.Property(x => x.LastSeenIp).HasColumnName("last_seen_ip").HasMaxLength(45);
            e.Property(x => x.TpmPkcs11ReportedAvailable).HasColumnName("tpm_pkcs11_reported_available");
            e.Property(x => x.TpmSealReportedAvailable).HasColumnName("tpm_seal_reported_available");
            e.Property(x => x.SetupFailedAtUtc).HasColumnName("setup_failed_at_utc");
            // Hand-written mapping, so only two strings are ever written. TpmBacked becomes
            // "tpm_backed" and any other member becomes "software_sealed". On read, any non-null
            // string other than "tpm_backed" becomes SoftwareSealed; a stored "foo", for example,
            // loads as SoftwareSealed. Null stays null in both directions.
            e.Property(x => x.IdentityCustodyProfile).HasColumnName("identity_custody_profile").HasMaxLength(32).HasConversion<string>(
                v => v == null ? null : v == AgentIdentityCustodyProfileKind.TpmBacked ? "tpm_backed" : "software_sealed",
                v => v == null ? null : (AgentIdentityCustodyProfileKind?)(v == "tpm_backed" ? AgentIdentityCustodyProfileKind.TpmBacked : AgentIdentityCustodyProfileKind.SoftwareSealed));
            // 64 characters holds a SHA-256 digest written as hex, which is 32 bytes at two
            // characters each.
            e.Property(x => x.PublicKeyFingerprintSha256).HasColumnName("public_key_fingerprint_sha256").HasMaxLength(64);
            e.Property(x => x.NodeFingerprint).HasColumnName("node_fingerprint").HasMaxLength(128);
            // Both directions delegate to the AgentAttestationStatusToDb and
            // AgentAttestationStatusFromDb helpers. Null passes through without calling either
            // helper, so the helpers only ever see a value.
            e.Property(x => x.AttestationStatus).HasColumnName("attestation_status").HasMaxLength(32).HasConversion<string>(
                v => v == null ? null : AgentAttestationStatusToDb(v.Value), v => v == null ? null : (AgentAttestationStatusKind?)AgentAttestationStatusFromDb(v));
            // When the CLR value is 0, EF leaves the column out of the INSERT and the database
            // default applies.
            e.Property(x => x.PolicyVersion).HasColumnName("policy_version").HasDefaultValue(0);
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            // The filter is raw SQL on the column name set above. Names must be unique only among
            // rows that are not soft-deleted, so a deleted agent's name can be reused.
            e.HasIndex(x => x.Name).IsUnique().HasFilter("deleted_at IS NULL");
            // Global soft-delete filter: every LINQ query on agents skips rows with deleted_at
            // set, unless IgnoreQueryFilters is used.
            e.HasQueryFilter(x => x.DeletedAt == null);
        });

        // Uses the same pattern as agents: soft-delete filter plus a unique name among live rows,
        // with both enums stored as their member names.
        s.Entity<AgentGroupEntity>(e =>
        {
            e.ToTable("agent_group");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.Name).HasColumnName("name").HasMaxLength(256).IsRequired();
            e.Property(x => x.Description).HasColumnName("description").HasMaxLength(1024);
            e.Property(x => x.GroupKind).HasColumnName("group_kind").HasMaxLength(16).HasConversion(groupKindConverter).IsRequired();
            // With an 8-character limit, every AgentGroupConditionMode member name must be 8
            // characters or fewer to be saved.
            e.Property(x => x.ConditionMode).HasColumnName("condition_mode").HasMaxLength(8).HasConversion(conditionModeConverter).IsRequired();
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at").IsRequired();
            e.Property(x => x.UpdatedAtUtc).HasColumnName("updated_at").IsRequired();
            e.Property(x => x.RefreshedAtUtc).HasColumnName("refreshed_at");
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            e.HasIndex(x => x.Name).IsUnique().HasFilter("deleted_at IS NULL");
            e.HasQueryFilter(x => x.DeletedAt == null);
        });

        // Membership rows are configured by a dedicated configuration class applied to this
        // builder rather than inline.
        new AgentGroupMemberEntityConfiguration().Configure(s.Entity<AgentGroupMemberEntity>());

        // CA profile ↔ agent group links (optional supplementary targeting).
        new CAProfileAgentGroupMappingEntityConfiguration().Configure(s.Entity<CAProfileAgentGroupMappingEntity>());

        // The per-group active CA profile state is mapped by its own configuration class.
        new AgentGroupActiveCaProfileEntityConfiguration().Configure(s.Entity<AgentGroupActiveCaProfileEntity>());

        // Agent software / engine version inventory (normalized; updated when agents report version).
        new AgentEngineVersionInventoryEntityConfiguration().Configure(s.Entity<AgentEngineVersionInventoryEntity>());

        // Client-side effective CA profile type state per agent (Offline / NoKmc / Issuing / Unknown).
        new AgentCertificateTypeStateEntityConfiguration().Configure(s.Entity<AgentCertificateTypeStateEntity>());

        // The state history is configured separately from the current-state entity configured just
        // above.
        new AgentCertificateTypeStateHistoryEntityConfiguration().Configure(s.Entity<AgentCertificateTypeStateHistoryEntity>());

        // CA profile backends (priority-ordered, optional credential secret).
        s.Entity<CaProfileBackendEntity>(e =>
        {
            e.ToTable("ca_profile_backend");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.IdCaProfile).HasColumnName("id_ca_profile");
            // Priority is required; it is the value by which a profile's backends are ordered.
            e.Property(x => x.Priority).HasColumnName("priority").IsRequired();
            e.Property(x => x.SystemCaKind).HasColumnName("system_ca_kind").HasMaxLength(64).IsRequired();
            e.Property(x => x.IdCredentialSecret).HasColumnName("id_credential_secret");
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            // Soft-deleted backends are hidden from queries the same way as agents and groups.
            e.HasQueryFilter(x => x.DeletedAt == null);
            // Deleting a CA profile cascades to its backend rows, and each backend appears in the
            // profile's Backends collection.
            e.HasOne(x => x.CaProfile).WithMany(p => p.Backends).HasForeignKey(x => x.IdCaProfile).OnDelete(DeleteBehavior.Cascade);
            // Removing a credential secret sets id_credential_secret to null instead of deleting
            // the backend, so the backend remains without a credential.
            e.HasOne(x => x.CredentialSecret).WithMany().HasForeignKey(x => x.IdCredentialSecret).OnDelete(DeleteBehavior.SetNull);
        });

        // The remaining entity groups are configured by partial methods. Each one registers
        // further entities on the same builder in the order listed.
        StageDomainRegistrationImportModel(s);
        OnModelCreatingCaCertsAndKeys(s);
        OnModelCreatingCaCertsAndKeys_RequestPolicyNodes(s);
        OnModelCreatingCaCertsAndKeys_RemainingNodes(s);
        OnModelCreatingCaCertsAndKeys_IterationNodes(s);
        OnModelCreatingClientUpgradePlanning(s);
        OnModelCreatingClientUpgradePlanning_PackageNodes(s);
    }
}
