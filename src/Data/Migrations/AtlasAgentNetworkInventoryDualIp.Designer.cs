using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace AlreLio.Data.Migrations
{
    public partial class AtlasAgentNetworkInventoryDualIp : Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // The identifier limit of 63 matches PostgreSQL's maximum name length. EF Core
            // shortens any table, column, index or key name longer than this when it builds them.
            // Long entity or property names can therefore end up with truncated index names that
            // differ from what a hand-written query expects.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.0-preview.2.25163.8")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Identity-by-default applies only to integer keys. Every key in this model is a uuid,
            // so ValueGeneratedOnAdd on the Id properties means EF Core creates the Guid on the
            // client before insert. PostgreSQL does not supply it.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // This method describes the whole model as it stands after this migration. The next
            // migration is computed by diffing against it. Editing it by hand without a matching
            // schema change makes later diffs add or drop things that were never applied.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Atlas.AtlasAgentMeshProfileEntity", b =>
                {
                    // A Guid key with ValueGeneratedOnAdd is filled by EF Core when the entity is
                    // added with an empty Guid. A caller that sets its own non-empty Id keeps that
                    // value.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // A DateTime mapped to timestamp with time zone must have Kind Utc when
                    // written through Npgsql. Local or Unspecified values are rejected at save
                    // time instead of being converted.
                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    // A null here marks a live row. Several indexes below filter on deleted_at IS
                    // NULL, so soft-deleted rows drop out of those uniqueness rules while the data
                    // stays in the table.
                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<bool>("Enabled")
                        .HasColumnType("boolean")
                        .HasColumnName("enabled");

                    b.Property<Guid>("IdAgent")
                        .HasColumnType("uuid")
                        .HasColumnName("agent_id");

                    // atlas_pop_id is a plain nullable column. No relationship to atlas_pop is
                    // configured anywhere in this model, so the database does not check that the
                    // value points to an existing point of presence.
                    b.Property<Guid?>("IdAtlasPop")
                        .HasColumnType("uuid")
                        .HasColumnName("atlas_pop_id");

                    // RoleKind is stored as free text of at most 32 characters. Nothing in the
                    // schema restricts it to a set of values, so the code writing it decides which
                    // strings are valid.
                    b.Property<string>("RoleKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("role_kind");

                    b.Property<bool>("SentinelBackup")
                        .HasColumnType("boolean")
                        .HasColumnName("sentinel_backup");

                    b.Property<string>("SiteHint")
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("site_hint");

                    b.HasKey("Id");

                    // At most one live mesh profile can exist per agent. Because the filter skips
                    // soft-deleted rows, a profile can be soft-deleted and a new one inserted for
                    // the same agent without a unique violation. Two live inserts for one agent
                    // make the second save fail.
                    b.HasIndex("IdAgent")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL");

                    // The null schema argument puts the table in the connection's default schema,
                    // usually public, rather than a named one.
                    b.ToTable("atlas_agent_mesh_profile", (string)null);
                });

            // Network inventory rows record addresses reported by an agent at a collection time.
            // The interface address and the public address are kept in separate columns, so one
            // snapshot holds both the local and the externally seen IPv4.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Atlas.AtlasAgentNetworkInventoryEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // CollectedAtUtc is when the agent gathered the data, while CreatedAtUtc is
                    // when the row was stored. They can differ, and ordering snapshots by one or
                    // the other can give different results.
                    b.Property<DateTime>("CollectedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("collected_at_utc");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    // Forty-five characters is the length of the longest textual IPv6 form with an
                    // embedded IPv4 tail. Columns that carry an IPv4 by name still accept any
                    // string up to that length, because the schema does not check the format.
                    b.Property<string>("GatewayIpv4")
                        .HasMaxLength(45)
                        .HasColumnType("character varying(45)")
                        .HasColumnName("gateway_ipv4");

                    b.Property<Guid>("IdAgent")
                        .HasColumnType("uuid")
                        .HasColumnName("agent_id");

                    // payload_json is required text, not jsonb. PostgreSQL stores it as given
                    // without parsing, so malformed JSON is accepted and JSON operators need a
                    // cast.
                    b.Property<string>("PayloadJson")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("payload_json");

                    // A 32-bit autonomous system number can reach 4294967295, but a signed integer
                    // column holds at most 2147483647. Numbers above that cannot be stored here as
                    // they are.
                    b.Property<int?>("PrimaryAsn")
                        .HasColumnType("integer")
                        .HasColumnName("primary_asn");

                    // primary_interface_ipv4 and primary_public_ipv4 are both nullable. A snapshot
                    // may carry either one, both or neither, so readers must not assume that one
                    // implies the other.
                    b.Property<string>("PrimaryInterfaceIpv4")
                        .HasMaxLength(45)
                        .HasColumnType("character varying(45)")
                        .HasColumnName("primary_interface_ipv4");

                    b.Property<string>("PrimaryPublicIpv4")
                        .HasMaxLength(45)
                        .HasColumnType("character varying(45)")
                        .HasColumnName("primary_public_ipv4");

                    b.Property<string>("PublicEgressIpv4")
                        .HasMaxLength(45)
                        .HasColumnType("character varying(45)")
                        .HasColumnName("public_egress_ipv4");

                    b.HasKey("Id");

                    // This index is not unique, so an agent can have many inventory rows. Only
                    // live rows are indexed, which keeps lookups for current snapshots small.
                    // Picking the latest snapshot is left to the query, for example by ordering on
                    // collected_at_utc.
                    b.HasIndex("IdAgent")
                        .HasFilter("deleted_at IS NULL");

                    b.ToTable("atlas_agent_network_inventory", (string)null);
                });

            // The cache row carries an expiry time but no soft-delete column. Stale entries stay
            // until something deletes or overwrites them, and readers must compare expires_at_utc
            // themselves.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Atlas.AtlasAsnEnrichmentCacheEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // A nullable Asn lets a lookup that found no number still be cached, so a
                    // negative result is not retried before it expires.
                    b.Property<int?>("Asn")
                        .HasColumnType("integer")
                        .HasColumnName("asn");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<DateTime>("ExpiresAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("expires_at_utc");

                    b.Property<string>("Hostname")
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("hostname");

                    b.Property<string>("LookupKey")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("lookup_key");

                    b.HasKey("Id");

                    // The lookup key is unique over the whole table with no filter. Refreshing an
                    // expired entry therefore has to update or delete the old row first. A plain
                    // insert with the same key fails.
                    b.HasIndex("LookupKey")
                        .IsUnique();

                    b.ToTable("atlas_asn_enrichment_cache", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Atlas.AtlasGeoReferenceTargetEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<int?>("Asn")
                        .HasColumnType("integer")
                        .HasColumnName("asn");

                    b.Property<string>("CarrierKind")
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("carrier_kind");

                    b.Property<string>("City")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("city");

                    // A two-character limit matches alpha-2 country codes. Longer codes are
                    // rejected by the database on save.
                    b.Property<string>("CountryCode")
                        .HasMaxLength(2)
                        .HasColumnType("character varying(2)")
                        .HasColumnName("country_code");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<string>("ExternalId")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("external_id");

                    b.Property<string>("Hostname")
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("hostname");

                    b.Property<string>("Ipv4")
                        .HasMaxLength(45)
                        .HasColumnType("character varying(45)")
                        .HasColumnName("ipv4");

                    b.Property<string>("Ipv6")
                        .HasMaxLength(45)
                        .HasColumnType("character varying(45)")
                        .HasColumnName("ipv6");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean")
                        .HasColumnName("is_active");

                    // Latitude and longitude are non-nullable here. A reference target always has
                    // coordinates, and an unset value is stored as 0, not null.
                    b.Property<double>("Latitude")
                        .HasColumnType("double precision")
                        .HasColumnName("latitude");

                    b.Property<double>("Longitude")
                        .HasColumnType("double precision")
                        .HasColumnName("longitude");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("name");

                    // Priority is a plain integer with no uniqueness, so two targets can share a
                    // priority. Any tie-breaking has to happen in the query.
                    b.Property<int>("Priority")
                        .HasColumnType("integer")
                        .HasColumnName("priority");

                    b.Property<string>("SourceKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("source_kind");

                    b.HasKey("Id");

                    // This table has no index besides the key, so every lookup by name, address or
                    // ASN scans the whole table.
                    b.ToTable("atlas_geo_reference_target", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Atlas.AtlasIncidentEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("ClassificationKind")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("classification_kind");

                    // Confidence is stored as double precision with no range check. Whether it is
                    // kept between 0 and 1 is up to the writing code.
                    b.Property<double>("Confidence")
                        .HasColumnType("double precision")
                        .HasColumnName("confidence");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<string>("EvidenceJson")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("evidence_json");

                    b.Property<Guid?>("IdAtlasPop")
                        .HasColumnType("uuid")
                        .HasColumnName("atlas_pop_id");

                    b.Property<DateTime>("OpenedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("opened_at_utc");

                    // A null resolved_at_utc together with a live row is what marks an incident as
                    // still open. Status is also kept in status_kind, and the schema does not keep
                    // the two consistent.
                    b.Property<DateTime?>("ResolvedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("resolved_at_utc");

                    b.Property<int>("Severity")
                        .HasColumnType("integer")
                        .HasColumnName("severity");

                    b.Property<string>("StatusKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("status_kind");

                    b.HasKey("Id");

                    // There is no index on atlas_pop_id or status, so listing incidents per point
                    // of presence or by status scans the table.
                    b.ToTable("atlas_incident", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Atlas.AtlasMeasurementPlanRevisionEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<Guid>("IdAgent")
                        .HasColumnType("uuid")
                        .HasColumnName("agent_id");

                    // plan_hash has no unique index. The same plan can be stored more than once
                    // for an agent, and detecting a repeat is up to the caller.
                    b.Property<string>("PlanHash")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("plan_hash");

                    b.Property<string>("PlanJson")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("plan_json");

                    b.HasKey("Id");

                    // The index covers only live revisions, so queries for an agent's current plan
                    // should include deleted_at IS NULL to use it.
                    b.HasIndex("IdAgent")
                        .HasFilter("deleted_at IS NULL");

                    b.ToTable("atlas_measurement_plan_revision", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Atlas.AtlasPopEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("City")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("city");

                    b.Property<string>("CountryCode")
                        .HasMaxLength(2)
                        .HasColumnType("character varying(2)")
                        .HasColumnName("country_code");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    // Declared and estimated coordinates are stored side by side. Each pair is
                    // nullable on its own, so a point of presence can have an operator-declared
                    // position, a computed one, both or none.
                    b.Property<double?>("DeclaredLatitude")
                        .HasColumnType("double precision")
                        .HasColumnName("declared_latitude");

                    b.Property<double?>("DeclaredLongitude")
                        .HasColumnType("double precision")
                        .HasColumnName("declared_longitude");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<double?>("EstimatedLatitude")
                        .HasColumnType("double precision")
                        .HasColumnName("estimated_latitude");

                    b.Property<double?>("EstimatedLongitude")
                        .HasColumnType("double precision")
                        .HasColumnName("estimated_longitude");

                    // geo_radius_km has no unit check. Readers rely on the name alone for
                    // kilometres.
                    b.Property<double?>("GeoRadiusKm")
                        .HasColumnType("double precision")
                        .HasColumnName("geo_radius_km");

                    b.Property<DateTime?>("GeoTriangulatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("geo_triangulated_at_utc");

                    // The triangulation status is required even when no estimate exists yet. An
                    // insert must therefore supply an initial status string, because the column
                    // has no database default.
                    b.Property<string>("GeoTriangulationStatusKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("geo_triangulation_status_kind");

                    // atlas_region_id has no foreign key configured, so removing a region leaves
                    // the value in place.
                    b.Property<Guid?>("IdAtlasRegion")
                        .HasColumnType("uuid")
                        .HasColumnName("atlas_region_id");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("name");

                    b.Property<string>("PopConfidenceKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("pop_confidence_kind");

                    b.HasKey("Id");

                    b.ToTable("atlas_pop", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Atlas.AtlasRegionEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("Code")
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("code");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("name");

                    b.HasKey("Id");

                    // Region names are indexed for live rows but not unique, so two live regions
                    // can share a name.
                    b.HasIndex("Name")
                        .HasFilter("deleted_at IS NULL");

                    b.ToTable("atlas_region", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Atlas.AtlasSubnetEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    // A subnet always names a point of presence, but no relationship is
                    // configured. The value is not checked and is not removed with the point of
                    // presence.
                    b.Property<Guid>("IdAtlasPop")
                        .HasColumnType("uuid")
                        .HasColumnName("atlas_pop_id");

                    // A prefix is stored as text of up to 64 characters rather than a PostgreSQL
                    // cidr. Containment checks cannot use network operators without a cast, and
                    // the format is not checked.
                    b.Property<string>("Prefix")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("prefix");

                    b.HasKey("Id");

                    // Nothing stops the same prefix from being stored twice for one or several
                    // points of presence.
                    b.ToTable("atlas_subnet", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Atlas.AtlasTracerouteHopGeoEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<int?>("Asn")
                        .HasColumnType("integer")
                        .HasColumnName("asn");

                    b.Property<string>("CarrierKind")
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("carrier_kind");

                    b.Property<string>("City")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("city");

                    b.Property<string>("ConfidenceKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("confidence_kind");

                    b.Property<string>("CountryCode")
                        .HasMaxLength(2)
                        .HasColumnType("character varying(2)")
                        .HasColumnName("country_code");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<double?>("GeoRadiusKm")
                        .HasColumnType("double precision")
                        .HasColumnName("geo_radius_km");

                    // hop_ip is required and, through the index below, unique over the whole
                    // table. There is one geolocation row per hop address, and repeated
                    // observations must update that row.
                    b.Property<string>("HopIp")
                        .IsRequired()
                        .HasMaxLength(45)
                        .HasColumnType("character varying(45)")
                        .HasColumnName("hop_ip");

                    b.Property<string>("Hostname")
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("hostname");

                    b.Property<double?>("Latitude")
                        .HasColumnType("double precision")
                        .HasColumnName("latitude");

                    b.Property<double?>("Longitude")
                        .HasColumnType("double precision")
                        .HasColumnName("longitude");

                    b.Property<string>("RefinementStatusKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("refinement_status_kind");

                    b.Property<DateTime?>("ResolvedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("resolved_at_utc");

                    // sample_count is a non-nullable integer. A new row starts at whatever the
                    // caller supplies, because there is no database default.
                    b.Property<int>("SampleCount")
                        .HasColumnType("integer")
                        .HasColumnName("sample_count");

                    b.Property<DateTime>("UpdatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at_utc");

                    b.HasKey("Id");

                    // The unique index has no soft-delete filter, and this entity has no
                    // deleted_at column. Rows are updated in place rather than replaced.
                    b.HasIndex("HopIp")
                        .IsUnique();

                    b.ToTable("atlas_traceroute_hop_geo", (string)null);
                });

            // Column names in the catalogue entities mostly follow an id_<name> pattern, while the
            // atlas entities use <name>_id. Property names and column names differ as well, for
            // example IssuedAtUtc maps to issued_at. Renaming a property therefore does not rename
            // its column.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentCredentialEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("CustodyProfile")
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("custody_profile");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    // id_agent is the foreign key behind the cascade relationship declared further
                    // down, so hard-deleting an agent deletes its credentials.
                    b.Property<Guid>("IdAgent")
                        .HasColumnType("uuid")
                        .HasColumnName("id_agent");

                    b.Property<DateTime>("IssuedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("issued_at");

                    b.Property<DateTime>("NotAfterUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("not_after");

                    // Sixty-four characters fits a SHA-256 value written as hexadecimal, 32 bytes
                    // at two characters each.
                    b.Property<string>("PublicKeyFingerprintSha256")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("public_key_fingerprint_sha256");

                    b.Property<DateTime?>("RevokedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("revoked_at");

                    // A credential can be revoked, superseded or soft-deleted independently. Each
                    // has its own timestamp, and the schema does not enforce any order between
                    // them.
                    b.Property<DateTime?>("SupersededAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("superseded_at_utc");

                    b.Property<string>("ThumbprintSha256")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("thumbprint_sha256");

                    b.HasKey("Id");

                    // This plain index on id_agent backs the agent foreign key, so cascades and
                    // per-agent lookups do not scan the table.
                    b.HasIndex("IdAgent");

                    // The thumbprint index is not unique, and it covers only credentials that are
                    // neither revoked nor deleted. A lookup of an active credential by thumbprint
                    // should repeat the same two null checks to use it, and duplicate active
                    // thumbprints are not blocked here.
                    b.HasIndex("ThumbprintSha256")
                        .HasFilter("revoked_at IS NULL AND deleted_at IS NULL");

                    b.ToTable("agent_credential", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentEnrollmentTokenEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // A null consumed_at means the token has not been used. Single use is not
                    // enforced by the schema, so the consuming code must check and set this column
                    // atomically.
                    b.Property<DateTime?>("ConsumedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("consumed_at");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<DateTime>("ExpiresAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("expires_at");

                    b.Property<Guid>("IdAgent")
                        .HasColumnType("uuid")
                        .HasColumnName("id_agent");

                    // Only a hash of the enrollment token is stored, in at most 128 characters,
                    // and it has no index. Finding a token by hash scans the table unless the
                    // agent id narrows the search.
                    b.Property<string>("TokenHash")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("token_hash");

                    b.HasKey("Id");

                    b.HasIndex("IdAgent");

                    b.ToTable("agent_enrollment_token", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("AttestationStatus")
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("attestation_status");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<string>("Description")
                        .HasMaxLength(1024)
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("description");

                    b.Property<string>("IdentityCustodyProfile")
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("identity_custody_profile");

                    b.Property<DateTime?>("LastSeenAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_seen_at_utc");

                    // last_seen_ip allows 45 characters, so it holds the longest textual IPv6 form
                    // as well as IPv4.
                    b.Property<string>("LastSeenIp")
                        .HasMaxLength(45)
                        .HasColumnType("character varying(45)")
                        .HasColumnName("last_seen_ip");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("name");

                    b.Property<string>("NodeFingerprint")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("node_fingerprint");

                    // PolicyVersion has a database default of 0 and ValueGeneratedOnAdd. For an
                    // int property, EF Core treats the CLR default 0 as unset and leaves the
                    // column out of the insert, so the database default applies. Either way the
                    // starting value is 0.
                    b.Property<int>("PolicyVersion")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("policy_version")
                        .HasDefaultValue(0);

                    b.Property<string>("PublicKeyFingerprintSha256")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("public_key_fingerprint_sha256");

                    b.Property<DateTime?>("SetupFailedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("setup_failed_at_utc");

                    // Agent status is limited to 16 characters. A longer status string fails on
                    // save with a PostgreSQL length error rather than being cut short.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("status");

                    // These two nullable booleans separate three states: reported available,
                    // reported unavailable, and never reported (null).
                    b.Property<bool?>("TpmPkcs11ReportedAvailable")
                        .HasColumnType("boolean")
                        .HasColumnName("tpm_pkcs11_reported_available");

                    b.Property<bool?>("TpmSealReportedAvailable")
                        .HasColumnType("boolean")
                        .HasColumnName("tpm_seal_reported_available");

                    b.HasKey("Id");

                    // Agent names are unique only among live agents. A soft-deleted agent's name
                    // can be reused, and restoring that agent later can collide with the new one.
                    b.HasIndex("Name")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL");

                    b.ToTable("agent", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentGroupAgentEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<Guid>("IdAgent")
                        .HasColumnType("uuid")
                        .HasColumnName("agent_id");

                    b.Property<Guid>("IdAgentGroup")
                        .HasColumnType("uuid")
                        .HasColumnName("agent_group_id");

                    // source_kind is required and at most 16 characters. It records how the
                    // membership came about, and the database does not check its values.
                    b.Property<string>("SourceKind")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("source_kind");

                    b.HasKey("Id");

                    b.HasIndex("IdAgent");

                    // A live membership pair of group and agent can exist only once. The composite
                    // index starts with the group id, so the separate index on agent_id above
                    // serves lookups by agent.
                    b.HasIndex("IdAgentGroup", "IdAgent")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL");

                    b.ToTable("agent_group_agent", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentGroupConditionEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<Guid>("IdAgentGroup")
                        .HasColumnType("uuid")
                        .HasColumnName("agent_group_id");

                    b.Property<string>("Parameter")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("parameter");

                    // A regex of up to 2048 characters is stored as text and is not checked by the
                    // database. Whether it compiles is only known when the matching code runs it.
                    b.Property<string>("Regex")
                        .IsRequired()
                        .HasMaxLength(2048)
                        .HasColumnType("character varying(2048)")
                        .HasColumnName("regex");

                    b.HasKey("Id");

                    b.HasIndex("IdAgentGroup");

                    b.ToTable("agent_group_condition", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentGroupEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // condition_mode is at most eight characters and required. How the conditions
                    // of a group are combined depends on this value in code the schema does not
                    // constrain.
                    b.Property<string>("ConditionMode")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("character varying(8)")
                        .HasColumnName("condition_mode");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<string>("Description")
                        .HasMaxLength(1024)
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("description");

                    b.Property<string>("GroupKind")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("group_kind");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("name");

                    // refreshed_at stays null until the group's membership is first evaluated,
                    // while updated_at is always set.
                    b.Property<DateTime?>("RefreshedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("refreshed_at");

                    b.Property<DateTime>("UpdatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at");

                    b.HasKey("Id");

                    b.HasIndex("Name")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL");

                    b.ToTable("agent_group", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentIdentityCertificateAuthorityEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // The certificate is kept as DER bytes. The thumbprint, validity window and
                    // distinguished name are stored beside it in separate columns, so they must be
                    // written together to stay consistent.
                    b.Property<byte[]>("CertificateDer")
                        .IsRequired()
                        .HasColumnType("bytea")
                        .HasColumnName("certificate_der");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<string>("DistinguishedName")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("distinguished_name");

                    // Both secret and parent-CA references use Restrict further down. Deleting the
                    // referenced secret or platform CA fails while this authority still points at
                    // it.
                    b.Property<Guid>("IdCaKeySecret")
                        .HasColumnType("uuid")
                        .HasColumnName("id_ca_key_secret");

                    b.Property<Guid>("IdPlatformCa")
                        .HasColumnType("uuid")
                        .HasColumnName("id_platform_ca");

                    b.Property<DateTime>("NotAfterUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("not_after");

                    b.Property<DateTime>("NotBeforeUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("not_before");

                    b.Property<string>("ThumbprintSha256")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("thumbprint_sha256");

                    b.HasKey("Id");

                    b.HasIndex("IdCaKeySecret");

                    b.HasIndex("IdPlatformCa");

                    b.ToTable("agent_identity_certificate_authority", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentObservationEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("Hostname")
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("hostname");

                    b.Property<Guid>("IdAgent")
                        .HasColumnType("uuid")
                        .HasColumnName("agent_id");

                    b.Property<string>("OS")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("os");

                    b.Property<string>("OSKernel")
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("os_kernel");

                    b.HasKey("Id");

                    // The unique index allows a single observation row per agent. New observations
                    // must update the existing row, and inserting a second one fails.
                    b.HasIndex("IdAgent")
                        .IsUnique();

                    b.ToTable("agent_observation", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentOperationalIssueEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<Guid>("IdAgent")
                        .HasColumnType("uuid")
                        .HasColumnName("id_agent");

                    b.Property<string>("IssueKind")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("issue_kind");

                    b.Property<string>("Summary")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("summary");

                    b.Property<DateTime>("UpdatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at_utc");

                    b.HasKey("Id");

                    // Each agent has at most one issue of a given kind. Reporting the same kind
                    // again has to update summary and updated_at_utc rather than insert.
                    b.HasIndex("IdAgent", "IssueKind")
                        .IsUnique();

                    b.ToTable("agent_operational_issue", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CaProfileBackendEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<Guid>("IdCaProfile")
                        .HasColumnType("uuid")
                        .HasColumnName("id_ca_profile");

                    b.Property<Guid?>("IdCredentialSecret")
                        .HasColumnType("uuid")
                        .HasColumnName("id_credential_secret");

                    // Backend priority is not unique within a profile, so equal priorities leave
                    // the order to the query.
                    b.Property<int>("Priority")
                        .HasColumnType("integer")
                        .HasColumnName("priority");

                    // system_ca_kind is required even when the credential secret below is null.
                    // The secret reference is optional and is set to null when the secret is
                    // deleted.
                    b.Property<string>("SystemCaKind")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("system_ca_kind");

                    b.HasKey("Id");

                    b.HasIndex("IdCaProfile");

                    b.HasIndex("IdCredentialSecret");

                    b.ToTable("ca_profile_backend", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CaProfileEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("name");

                    b.HasKey("Id");

                    // Profile names are unique among live profiles only, the same soft-delete
                    // pattern used for agents and groups.
                    b.HasIndex("Name")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL");

                    b.ToTable("ca_profile", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CertificateCaStateEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    // The backend reference is a nullable uuid with no relationship configured, so
                    // deleting a backend leaves the value behind.
                    b.Property<Guid?>("IdCaProfileBackend")
                        .HasColumnType("uuid")
                        .HasColumnName("id_ca_profile_backend");

                    b.Property<Guid>("IdCertificate")
                        .HasColumnType("uuid")
                        .HasColumnName("id_certificate");

                    b.Property<string>("LastCheckError")
                        .HasMaxLength(2048)
                        .HasColumnType("character varying(2048)")
                        .HasColumnName("last_check_error");

                    b.Property<DateTime?>("LastCheckedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_checked_at");

                    b.Property<DateTime?>("NextCheckAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("next_check_at");

                    b.Property<string>("ProviderKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("provider_kind");

                    b.Property<string>("RevocationReason")
                        .HasMaxLength(1024)
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("revocation_reason");

                    b.Property<DateTime?>("RevokedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("revoked_at");

                    b.Property<string>("StatusKind")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("status_kind");

                    b.HasKey("Id");

                    // Only one live CA-state row may exist per certificate. A replacement state
                    // must soft-delete the old row first, and both changes should be saved
                    // together so that no two live rows exist at once.
                    b.HasIndex("IdCertificate")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL");

                    // Status first, then next-check time, matches a polling query of the form
                    // "rows in this status due before now". The index covers live rows only.
                    b.HasIndex("StatusKind", "NextCheckAtUtc")
                        .HasFilter("deleted_at IS NULL");

                    b.ToTable("certificate_ca_state", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CertificateEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // Thumbprint columns here allow 128 characters, while agent credentials allow
                    // 64. Code comparing them should not assume a fixed length.
                    b.Property<string>("CertificateThumbprintSha256")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("certificate_thumbprint_sha256");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<string>("CsrPublicKeyThumbprintSha256")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("csr_public_key_thumbprint_sha256");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<Guid>("IdAgent")
                        .HasColumnType("uuid")
                        .HasColumnName("id_agent");

                    b.Property<Guid>("IdCertificateRequest")
                        .HasColumnType("uuid")
                        .HasColumnName("id_certificate_request");

                    b.Property<Guid?>("IdManagedCertificate")
                        .HasColumnType("uuid")
                        .HasColumnName("id_managed_certificate");

                    // Predecessor, successor and pending replacement form a chain between
                    // certificates. Predecessor and successor are self-references that are set to
                    // null when the other certificate is hard-deleted, so a chain can lose links
                    // silently.
                    b.Property<Guid?>("IdPendingReplacementRequest")
                        .HasColumnType("uuid")
                        .HasColumnName("id_pending_replacement_request");

                    b.Property<Guid?>("IdPredecessorCertificate")
                        .HasColumnType("uuid")
                        .HasColumnName("id_predecessor_certificate");

                    b.Property<Guid?>("IdSuccessorCertificate")
                        .HasColumnType("uuid")
                        .HasColumnName("id_successor_certificate");

                    b.Property<string>("IssuedSubjectJson")
                        .HasColumnType("text")
                        .HasColumnName("issued_subject_json");

                    b.Property<string>("KeyAlgorithm")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("key_algorithm");

                    b.Property<string>("KeySource")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("key_source");

                    b.Property<DateTime>("NotAfterUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("not_after");

                    b.Property<DateTime>("NotBeforeUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("not_before");

                    // The property is named OperationalStatusKind but the column is status_kind.
                    // Filters written in SQL, such as the partial index below, use the column
                    // name. When the property is null at insert, EF Core omits it and the database
                    // fills in 'ok'.
                    b.Property<string>("OperationalStatusKind")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("status_kind")
                        .HasDefaultValue("ok");

                    b.Property<string>("PendingRevocationReason")
                        .HasMaxLength(1024)
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("pending_revocation_reason");

                    b.Property<string>("PrimaryDNSName")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("primary_dns_name");

                    b.Property<string>("RekeyErrorMessage")
                        .HasMaxLength(2048)
                        .HasColumnType("character varying(2048)")
                        .HasColumnName("rekey_error_message");

                    // The rekey retry fields work together: the attempt count, the next attempt
                    // time and the last error. A writer that resets one of them should reset the
                    // others to match.
                    b.Property<DateTime?>("RekeyNextRevokeAttemptAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("rekey_next_revoke_attempt_at");

                    // Starts at 0 through the database default, like policy_version. A save that
                    // leaves it at 0 does not send the value.
                    b.Property<int>("RekeyRevokeAttemptCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("rekey_revoke_attempt_count")
                        .HasDefaultValue(0);

                    b.Property<DateTime?>("RekeyStartedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("rekey_started_at");

                    b.Property<DateTime?>("ScheduledRevokeAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("scheduled_revoke_at");

                    // storage_relative_path is required, so a certificate row cannot exist without
                    // a storage location string. Whether the file exists is not tracked by the
                    // database.
                    b.Property<string>("StorageRelativePath")
                        .IsRequired()
                        .HasMaxLength(1024)
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("storage_relative_path");

                    b.Property<string>("SuccessorKind")
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("successor_kind");

                    b.HasKey("Id");

                    // One certificate per request, matching the one-to-one relationship declared
                    // further down. Reissuing from the same request fails with a unique violation.
                    b.HasIndex("IdCertificateRequest")
                        .IsUnique();

                    b.HasIndex("IdManagedCertificate");

                    b.HasIndex("IdPredecessorCertificate");

                    b.HasIndex("IdSuccessorCertificate");

                    // At most one live certificate per agent and primary DNS name may be in the
                    // 'pending_rekey_issuance' status. The filter is raw SQL on the status_kind
                    // column and the literal status string. Renaming the column or changing that
                    // status value in code breaks the rule without any error.
                    b.HasIndex("IdAgent", "PrimaryDNSName")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL AND status_kind = 'pending_rekey_issuance'");

                    // Including deleted_at in the index lets "live certificates for this agent and
                    // name" be answered from the index. The index is not unique, so several live
                    // certificates can share a name outside the pending-rekey case.
                    b.HasIndex("IdAgent", "PrimaryDNSName", "DeletedAt");

                    b.ToTable("certificate", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CertificatePolicyEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<int>("AllowedActions")
                        .HasColumnType("integer")
                        .HasColumnName("allowed_actions");

                    b.Property<string>("DNSNamePattern")
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("dns_name_pattern");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<string>("Description")
                        .HasMaxLength(1024)
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("description");

                    b.Property<bool>("Enabled")
                        .HasColumnType("boolean")
                        .HasColumnName("enabled");

                    b.Property<string>("EnvironmentTag")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("environment_tag");

                    b.Property<Guid?>("IdCaProfile")
                        .HasColumnType("uuid")
                        .HasColumnName("id_ca_profile");

                    b.Property<Guid?>("IdDNSDomain")
                        .HasColumnType("uuid")
                        .HasColumnName("id_dns_domain");

                    // The three key settings default to 'either' in the database. An insert that
                    // leaves them null gets that value instead of failing the required check.
                    b.Property<string>("KeyAlgorithm")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("key_algorithm")
                        .HasDefaultValue("either");

                    b.Property<string>("KeyCustody")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("key_custody")
                        .HasDefaultValue("either");

                    // key_source, unlike algorithm and custody, has no default and must be
                    // supplied on every insert.
                    b.Property<string>("KeySource")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("key_source");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("name");

                    // Pattern and exact name are both nullable and unrelated in the schema, so a
                    // policy can set either, both or neither.
                    b.Property<string>("PrimaryDNSNameExact")
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("primary_dns_name_exact");

                    b.Property<int>("Priority")
                        .HasColumnType("integer")
                        .HasColumnName("priority");

                    // Subject common name is limited to 64 characters, organization and unit
                    // likewise, and country to two. Longer values fail on save rather than being
                    // cut short.
                    b.Property<string>("SubjectCommonName")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("subject_common_name");

                    b.Property<string>("SubjectCountry")
                        .HasMaxLength(2)
                        .HasColumnType("character varying(2)")
                        .HasColumnName("subject_country");

                    b.Property<string>("SubjectLocality")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("subject_locality");

                    b.Property<string>("SubjectOrganization")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("subject_organization");

                    b.Property<string>("SubjectOrganizationalUnit")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("subject_organizational_unit");

                    b.Property<string>("SubjectState")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("subject_state");

                    b.Property<bool>("WildcardAllowed")
                        .HasColumnType("boolean")
                        .HasColumnName("wildcard_allowed");

                    b.HasKey("Id");

                    b.HasIndex("IdCaProfile");

                    b.HasIndex("IdDNSDomain");

                    b.ToTable("certificate_policy", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CertificatePolicyGrantEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<DateTime?>("ExpiresAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("expires_at");

                    b.Property<Guid>("IdAgentGroup")
                        .HasColumnType("uuid")
                        .HasColumnName("id_agent_group");

                    b.Property<Guid>("IdCertificatePolicy")
                        .HasColumnType("uuid")
                        .HasColumnName("id_certificate_policy");

                    b.HasKey("Id");

                    b.HasIndex("IdCertificatePolicy");

                    // A group can be granted a given policy only once. There is no soft-delete
                    // column, so revoking a grant means deleting the row, and a re-grant inserts a
                    // fresh one.
                    b.HasIndex("IdAgentGroup", "IdCertificatePolicy")
                        .IsUnique();

                    b.ToTable("certificate_policy_grant", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CertificateRequestEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime?>("CompletedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("completed_at");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<string>("CsrSubjectOverrideJson")
                        .HasColumnType("text")
                        .HasColumnName("csr_subject_override_json");

                    b.Property<string>("FailureReason")
                        .HasMaxLength(1024)
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("failure_reason");

                    b.Property<Guid>("IdAgent")
                        .HasColumnType("uuid")
                        .HasColumnName("id_agent");

                    b.Property<Guid?>("IdCaProfile")
                        .HasColumnType("uuid")
                        .HasColumnName("id_ca_profile");

                    b.Property<Guid?>("IdCaProfileBackendUsed")
                        .HasColumnType("uuid")
                        .HasColumnName("id_ca_profile_backend_used");

                    b.Property<Guid?>("IdCsrSecret")
                        .HasColumnType("uuid")
                        .HasColumnName("id_csr_secret");

                    b.Property<Guid?>("IdManagedCertificate")
                        .HasColumnType("uuid")
                        .HasColumnName("id_managed_certificate");

                    b.Property<Guid?>("IdProcessingAlreLioTask")
                        .HasColumnType("uuid")
                        .HasColumnName("id_processing_alrelio_task");

                    b.Property<string>("KeyAlgorithm")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("key_algorithm")
                        .HasDefaultValue("either");

                    b.Property<string>("KeySource")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("key_source");

                    b.Property<string>("PrimaryDNSName")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("primary_dns_name");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("status");

                    // The alternative names are required text holding JSON. An empty list still
                    // has to be written as a JSON string, since null is rejected.
                    b.Property<string>("SubjectAlternativeNamesJson")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("subject_alternative_names_json");

                    b.HasKey("Id");

                    b.HasIndex("IdAgent");

                    b.HasIndex("IdCaProfile");

                    // This reference and the CA profile reference above have no navigation
                    // property. They can only be reached through their id columns, and they are
                    // set to null when the target is deleted.
                    b.HasIndex("IdCaProfileBackendUsed");

                    b.HasIndex("IdCsrSecret");

                    b.HasIndex("IdManagedCertificate");

                    b.HasIndex("IdProcessingAlreLioTask");

                    b.ToTable("certificate_request", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AlreLioTaskEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime?>("CompletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("completed_at");

                    b.Property<string>("CorrelationId")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("correlation_id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<string>("ErrorMessage")
                        .HasMaxLength(4096)
                        .HasColumnType("character varying(4096)")
                        .HasColumnName("error_message");

                    b.Property<string>("PayloadJson")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("payload_json");

                    b.Property<string>("PreviousStateJson")
                        .HasColumnType("text")
                        .HasColumnName("previous_state_json");

                    b.Property<string>("RequestedBy")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("requested_by");

                    b.Property<DateTime?>("StartedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("started_at");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("status");

                    b.Property<string>("TaskType")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("task_type");

                    b.HasKey("Id");

                    b.HasIndex("CreatedAt");

                    b.HasIndex("TaskType");

                    // The table is named task although the entity is AlreLioTaskEntity. Raw
                    // SQL has to use "task".
                    b.ToTable("task", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AlreLioTaskLogEntryEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<Guid>("IdAlreLioTask")
                        .HasColumnType("uuid")
                        .HasColumnName("id_alrelio_task");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("kind");

                    b.Property<int>("Sequence")
                        .HasColumnType("integer")
                        .HasColumnName("sequence");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasMaxLength(8192)
                        .HasColumnType("character varying(8192)")
                        .HasColumnName("text");

                    b.HasKey("Id");

                    // Log entry sequence numbers are unique per task. Two writers appending to the
                    // same task at once can collide on the next number, and the second save fails.
                    b.HasIndex("IdAlreLioTask", "Sequence")
                        .IsUnique();

                    b.ToTable("alrelio_task_log_entry", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSDomainEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("DNSName")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("dns_name");

                    // The revision is a bigint, so frequent increments do not run past the range
                    // of a 32-bit counter.
                    b.Property<long>("DesiredStateRevision")
                        .HasColumnType("bigint")
                        .HasColumnName("desired_state_revision");

                    b.Property<string>("Email")
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("email");

                    b.Property<Guid?>("IdRegistrarProvider")
                        .HasColumnType("uuid")
                        .HasColumnName("registrar_provider_id");

                    b.HasKey("Id");

                    // DNS names are unique across the whole table with no soft-delete filter. This
                    // entity has no deleted_at column, so re-adding a removed domain requires the
                    // old row to be gone.
                    b.HasIndex("DNSName")
                        .IsUnique();

                    b.HasIndex("IdRegistrarProvider");

                    b.ToTable("dns_domain", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSDomainProviderLinkEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<Guid>("IdDNSDomain")
                        .HasColumnType("uuid")
                        .HasColumnName("dns_domain_id");

                    b.Property<Guid>("IdDNSProvider")
                        .HasColumnType("uuid")
                        .HasColumnName("dns_provider_id");

                    b.HasKey("Id");

                    b.HasIndex("IdDNSProvider");

                    // A domain can be linked to a given provider only once while the link is live.
                    // Soft-deleted links do not block a new link.
                    b.HasIndex("IdDNSDomain", "IdDNSProvider")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL");

                    b.ToTable("dns_domain_dns_provider", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSProviderEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("CapabilityKind")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("capability_kind");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<string>("ExternalSyncStatus")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("external_sync_status");

                    b.Property<Guid?>("IdEncryptedSecret")
                        .HasColumnType("uuid")
                        .HasColumnName("credential_secret_id");

                    b.Property<DateTime?>("LastSyncAttemptAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_sync_attempt_at");

                    b.Property<DateTime?>("LastSyncedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_synced_at");

                    b.Property<string>("Name")
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("name");

                    b.Property<string>("ProviderType")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("provider_type");

                    // rndc_port is a nullable integer with no range check. Values outside the
                    // valid port range are not rejected by the database.
                    b.Property<int?>("RndcPort")
                        .HasColumnType("integer")
                        .HasColumnName("rndc_port");

                    b.Property<string>("ServerAddress")
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("server_address");

                    b.Property<string>("TsigAlgorithm")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("tsig_algorithm");

                    b.Property<string>("TsigKeyName")
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("tsig_key_name");

                    b.HasKey("Id");

                    b.HasIndex("IdEncryptedSecret");

                    b.ToTable("dns_provider", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSRecordEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("Content")
                        .IsRequired()
                        .HasMaxLength(4096)
                        .HasColumnType("character varying(4096)")
                        .HasColumnName("content");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<Guid>("IdDNSDomain")
                        .HasColumnType("uuid")
                        .HasColumnName("dns_domain_id");

                    // The property is IdDNSProvider but the column is source_provider_id. It marks
                    // which provider a record came from and is set to null when that provider is
                    // deleted.
                    b.Property<Guid?>("IdDNSProvider")
                        .HasColumnType("uuid")
                        .HasColumnName("source_provider_id");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("name");

                    b.Property<string>("Origin")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("origin");

                    b.Property<int?>("Priority")
                        .HasColumnType("integer")
                        .HasColumnName("priority");

                    b.Property<string>("RecordType")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("record_type");

                    b.Property<int?>("TtlSeconds")
                        .HasColumnType("integer")
                        .HasColumnName("ttl_seconds");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at");

                    b.HasKey("Id");

                    b.HasIndex("IdDNSDomain");

                    b.HasIndex("IdDNSProvider");

                    // This index groups records by domain, name, type, content and priority for
                    // lookups, but it is not unique. Duplicate records are allowed. Priority is
                    // nullable, and nulls never compare equal in PostgreSQL.
                    b.HasIndex("IdDNSDomain", "Name", "RecordType", "Content", "Priority");

                    b.ToTable("dns_record", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSSyncApplyDecisionEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("AppliedDbChange")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("applied_db_change");

                    b.Property<string>("Choice")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("character varying(24)")
                        .HasColumnName("choice");

                    b.Property<Guid>("IdDNSProvider")
                        .HasColumnType("uuid")
                        .HasColumnName("dns_provider_id");

                    b.Property<Guid?>("IdDNSRecord")
                        .HasColumnType("uuid")
                        .HasColumnName("affected_record_id");

                    b.Property<Guid>("IdDNSSyncApply")
                        .HasColumnType("uuid")
                        .HasColumnName("dns_sync_apply_id");

                    // The property is IdDNSZoneApplyOp but the column is provider_op_id. The
                    // decision keeps its row, with this value nulled, when the zone apply op is
                    // deleted.
                    b.Property<Guid?>("IdDNSZoneApplyOp")
                        .HasColumnType("uuid")
                        .HasColumnName("provider_op_id");

                    // The pre-image columns are jsonb, so PostgreSQL rejects invalid JSON here,
                    // unlike the text JSON columns elsewhere. Key order and whitespace are not
                    // kept.
                    b.Property<string>("PreImageDbValueJson")
                        .HasColumnType("jsonb")
                        .HasColumnName("pre_image_db_value");

                    b.Property<string>("PreImageObservedValueJson")
                        .HasColumnType("jsonb")
                        .HasColumnName("pre_image_observed_value");

                    b.Property<string>("ProviderOutcomeMessage")
                        .HasMaxLength(2048)
                        .HasColumnType("character varying(2048)")
                        .HasColumnName("provider_outcome_message");

                    b.Property<string>("ProviderOutcomeState")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("character varying(24)")
                        .HasColumnName("provider_outcome_state");

                    b.Property<string>("RrsetName")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("rrset_name");

                    b.Property<string>("RrsetType")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("rrset_type");

                    b.Property<string>("ValueContent")
                        .IsRequired()
                        .HasMaxLength(4096)
                        .HasColumnType("character varying(4096)")
                        .HasColumnName("value_content");

                    b.HasKey("Id");

                    b.HasIndex("IdDNSProvider");

                    b.HasIndex("IdDNSSyncApply");

                    b.HasIndex("IdDNSZoneApplyOp");

                    b.ToTable("dns_sync_apply_decision", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSSyncApplyEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime?>("ApplyCommittedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("apply_committed_at");

                    b.Property<DateTime?>("ApplyStartedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("apply_started_at");

                    b.Property<DateTime?>("CompletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("completed_at");

                    b.Property<string>("CorrelationId")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("correlation_id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    // The requested and applied counts are plain integers that the database does
                    // not compare. An apply with fewer applied than requested is not flagged by
                    // the schema.
                    b.Property<int>("DecisionCountApplied")
                        .HasColumnType("integer")
                        .HasColumnName("decision_count_applied");

                    b.Property<int>("DecisionCountRequested")
                        .HasColumnType("integer")
                        .HasColumnName("decision_count_requested");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<string>("FailureReason")
                        .HasMaxLength(2048)
                        .HasColumnType("character varying(2048)")
                        .HasColumnName("failure_reason");

                    b.Property<Guid>("IdDNSDomain")
                        .HasColumnType("uuid")
                        .HasColumnName("dns_domain_id");

                    b.Property<Guid?>("IdLinkedAlreLioTask")
                        .HasColumnType("uuid")
                        .HasColumnName("linked_alrelio_task_id");

                    // predecessor_apply_id has no relationship configured, so the chain between
                    // sync applies is not checked by the database.
                    b.Property<Guid?>("IdPredecessorDNSSyncApply")
                        .HasColumnType("uuid")
                        .HasColumnName("predecessor_apply_id");

                    b.Property<Guid?>("IdTrackingAlreLioTask")
                        .HasColumnType("uuid")
                        .HasColumnName("tracking_alrelio_task_id");

                    b.Property<int>("ProviderOpCount")
                        .HasColumnType("integer")
                        .HasColumnName("provider_op_count");

                    b.Property<string>("RequestedByUserId")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("requested_by_user_id");

                    b.Property<string>("SnapshotId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("snapshot_id");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(48)
                        .HasColumnType("character varying(48)")
                        .HasColumnName("state");

                    b.HasKey("Id");

                    b.HasIndex("IdLinkedAlreLioTask");

                    b.HasIndex("IdTrackingAlreLioTask");

                    // Domain then creation time matches listing a domain's sync runs in time
                    // order.
                    b.HasIndex("IdDNSDomain", "CreatedAt");

                    b.ToTable("dns_sync_apply", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSZoneApplyOpEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<int>("AttemptCount")
                        .HasColumnType("integer")
                        .HasColumnName("attempt_count");

                    b.Property<DateTime?>("CompletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("completed_at");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<Guid>("IdDNSDomain")
                        .HasColumnType("uuid")
                        .HasColumnName("dns_domain_id");

                    b.Property<Guid>("IdDNSProvider")
                        .HasColumnType("uuid")
                        .HasColumnName("dns_provider_id");

                    b.Property<Guid>("IdDNSSyncApply")
                        .HasColumnType("uuid")
                        .HasColumnName("dns_sync_apply_id");

                    b.Property<string>("LastError")
                        .HasMaxLength(2048)
                        .HasColumnType("character varying(2048)")
                        .HasColumnName("last_error");

                    b.Property<string>("OpType")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("op_type");

                    b.Property<string>("RrsetName")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("rrset_name");

                    b.Property<string>("RrsetType")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("rrset_type");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("state");

                    b.Property<int?>("TtlSeconds")
                        .HasColumnType("integer")
                        .HasColumnName("ttl_seconds");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at");

                    b.Property<string>("ValueContent")
                        .IsRequired()
                        .HasMaxLength(4096)
                        .HasColumnType("character varying(4096)")
                        .HasColumnName("value_content");

                    b.HasKey("Id");

                    b.HasIndex("IdDNSProvider");

                    b.HasIndex("IdDNSSyncApply");

                    // State comes first in this index, so finding ops in one state for a provider
                    // uses it. A query by provider alone uses the single-column index above
                    // instead.
                    b.HasIndex("State", "IdDNSProvider");

                    b.ToTable("dns_zone_apply_op", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DomainDnssecStateEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    // DNSSEC and registration state each allow one live row per domain, through
                    // their unique filtered indexes, and are polled by next_check_at_utc over live
                    // rows.
                    b.Property<string>("DnssecKind")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("dnssec_kind");

                    b.Property<bool>("HasDnskey")
                        .HasColumnType("boolean")
                        .HasColumnName("has_dnskey");

                    b.Property<bool>("HasDs")
                        .HasColumnType("boolean")
                        .HasColumnName("has_ds");

                    b.Property<Guid>("IdDNSDomain")
                        .HasColumnType("uuid")
                        .HasColumnName("id_dns_domain");

                    b.Property<string>("LastCheckError")
                        .HasMaxLength(2048)
                        .HasColumnType("character varying(2048)")
                        .HasColumnName("last_check_error");

                    b.Property<DateTime?>("LastCheckedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_checked_at_utc");

                    b.Property<string>("LookupSourceKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("lookup_source_kind");

                    b.Property<DateTime?>("NextCheckAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("next_check_at_utc");

                    b.HasKey("Id");

                    b.HasIndex("IdDNSDomain")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL");

                    b.HasIndex("NextCheckAtUtc")
                        .HasFilter("deleted_at IS NULL");

                    b.ToTable("domain_dnssec_state", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DomainRegistrationStateEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("BaselineContactsSnapshotJson")
                        .HasColumnType("text")
                        .HasColumnName("baseline_contacts_snapshot_json");

                    b.Property<string>("ContactsSnapshotJson")
                        .HasColumnType("text")
                        .HasColumnName("contacts_snapshot_json");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<DateTime?>("ExpiresAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("expires_at_utc");

                    b.Property<Guid>("IdDNSDomain")
                        .HasColumnType("uuid")
                        .HasColumnName("id_dns_domain");

                    b.Property<string>("LastCheckError")
                        .HasMaxLength(2048)
                        .HasColumnType("character varying(2048)")
                        .HasColumnName("last_check_error");

                    b.Property<DateTime?>("LastCheckedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_checked_at_utc");

                    b.Property<DateTime?>("NextCheckAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("next_check_at_utc");

                    b.Property<string>("RegistrarName")
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("registrar_name");

                    // transfer_lock_kind is required even before the first check has run, so an
                    // initial value must be written when the row is created.
                    b.Property<string>("TransferLockKind")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("transfer_lock_kind");

                    b.HasKey("Id");

                    b.HasIndex("IdDNSDomain")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL");

                    b.HasIndex("NextCheckAtUtc")
                        .HasFilter("deleted_at IS NULL");

                    b.ToTable("domain_registration_state", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.EncryptedSecretEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // Associated data, nonce, ciphertext and tag are stored as separate byte
                    // columns, all required. A secret is only readable when all four are present
                    // and unchanged.
                    b.Property<byte[]>("Aad")
                        .IsRequired()
                        .HasColumnType("bytea")
                        .HasColumnName("aad");

                    // A C# byte maps to smallint because PostgreSQL has no one-byte integer type.
                    // The column accepts values up to 32767 that do not fit a byte on read.
                    b.Property<byte>("AlgorithmVersion")
                        .HasColumnType("smallint")
                        .HasColumnName("algorithm_version");

                    b.Property<byte[]>("Ciphertext")
                        .IsRequired()
                        .HasColumnType("bytea")
                        .HasColumnName("ciphertext");

                    b.Property<string>("KeyReference")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("key_reference");

                    b.Property<byte[]>("Nonce")
                        .IsRequired()
                        .HasColumnType("bytea")
                        .HasColumnName("nonce");

                    b.Property<string>("SecretType")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("secret_type");

                    b.Property<byte[]>("Tag")
                        .IsRequired()
                        .HasColumnType("bytea")
                        .HasColumnName("tag");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("tenant_id");

                    b.HasKey("Id");

                    // key_reference is unique across all secrets with no filter, so each stored
                    // reference names exactly one row.
                    b.HasIndex("KeyReference")
                        .IsUnique();

                    b.ToTable("encrypted_secret", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.KmcAuditLogEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("AuthorizationResult")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("authorization_result");

                    b.Property<string>("CorrelationId")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("correlation_id");

                    b.Property<string>("Operation")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("operation");

                    b.Property<string>("RequestingService")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("requesting_service");

                    b.Property<string>("TargetObject")
                        .IsRequired()
                        .HasMaxLength(1024)
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("target_object");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("tenant_id");

                    // DateTimeOffset mapped to timestamp with time zone must carry a zero offset
                    // when written through Npgsql. A non-UTC offset is rejected rather than
                    // converted.
                    b.Property<DateTimeOffset>("TimestampUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("timestamp_utc");

                    b.HasKey("Id");

                    // Audit entries are indexed only by time, so filtering by tenant or operation
                    // within a time range reads every entry in that range.
                    b.HasIndex("TimestampUtc");

                    b.ToTable("kmc_audit_log", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.LicensingHubBindingEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime>("BoundAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("bound_at");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<string>("HubInstanceId")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("hub_instance_id");

                    b.Property<Guid>("IdHubCredentialSecret")
                        .HasColumnType("uuid")
                        .HasColumnName("id_hub_credential_secret");

                    // The three secret references are required and use Restrict further down. A
                    // secret still referenced by a binding cannot be deleted.
                    b.Property<Guid>("IdLicenseAssertionSecret")
                        .HasColumnType("uuid")
                        .HasColumnName("id_license_assertion_secret");

                    b.Property<Guid>("IdLicenseAttachTokenSecret")
                        .HasColumnType("uuid")
                        .HasColumnName("id_license_attach_token_secret");

                    b.Property<Guid>("IdSubscription")
                        .HasColumnType("uuid")
                        .HasColumnName("id_subscription");

                    b.Property<string>("ProductSlug")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("product_slug");

                    b.HasKey("Id");

                    b.HasIndex("IdHubCredentialSecret");

                    b.HasIndex("IdLicenseAssertionSecret");

                    b.HasIndex("IdLicenseAttachTokenSecret");

                    // A subscription can have one live binding. Soft-deleting the binding frees
                    // the subscription for a new one.
                    b.HasIndex("IdSubscription")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL");

                    b.ToTable("licensing_hub_binding", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.LicensingInstallEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<Guid>("ProductInstanceId")
                        .HasColumnType("uuid")
                        .HasColumnName("product_instance_id");

                    b.HasKey("Id");

                    // The install table has no index on product_instance_id and no uniqueness, so
                    // several rows with the same instance id are possible.
                    b.ToTable("licensing_install", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.ManagedCertificateEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<Guid?>("IdCaProfile")
                        .HasColumnType("uuid")
                        .HasColumnName("id_ca_profile");

                    b.Property<Guid>("IdDNSDomain")
                        .HasColumnType("uuid")
                        .HasColumnName("dns_domain_id");

                    b.Property<string>("KeyAlgorithm")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("key_algorithm")
                        .HasDefaultValue("either");

                    // Managed certificates default key_custody to 'tpm_preferred', while
                    // certificate policies default it to 'either'. The two defaults differ, so
                    // leaving the value unset gives different results in each table.
                    b.Property<string>("KeyCustody")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("key_custody")
                        .HasDefaultValue("tpm_preferred");

                    b.Property<string>("KeySource")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("key_source");

                    b.Property<string>("PrimaryDNSName")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("primary_dns_name");

                    b.Property<string>("SubjectAlternativeNamesJson")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("subject_alternative_names_json");

                    b.HasKey("Id");

                    b.HasIndex("IdCaProfile");

                    // One live managed certificate per domain and primary DNS name.
                    b.HasIndex("IdDNSDomain", "PrimaryDNSName")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL");

                    b.ToTable("managed_certificate", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.OperatorAlarmEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("AlarmKind")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("alarm_kind");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<DateTime>("OpenedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("opened_at_utc");

                    b.Property<DateTime?>("ResolvedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("resolved_at_utc");

                    b.Property<string>("ResolvedByUserId")
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("resolved_by_user_id");

                    b.Property<Guid>("ResourceId")
                        .HasColumnType("uuid")
                        .HasColumnName("resource_id");

                    b.Property<string>("ResourceLabel")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("resource_label");

                    b.Property<string>("ResourceType")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("resource_type");

                    b.Property<int>("Severity")
                        .HasColumnType("integer")
                        .HasColumnName("severity");

                    b.Property<string>("SourceKind")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("source_kind");

                    b.Property<string>("StatusKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("status_kind");

                    b.HasKey("Id");

                    b.HasIndex("ResourceType", "ResourceId")
                        .HasFilter("deleted_at IS NULL");

                    b.HasIndex("StatusKind", "OpenedAtUtc")
                        .HasFilter("deleted_at IS NULL");

                    // Only one open alarm may exist per resource, source and alarm kind. The
                    // filter compares status_kind with the literal 'open', so a changed status
                    // string in code breaks this rule without any error. Resolved or deleted
                    // alarms do not block a new open one.
                    b.HasIndex("ResourceType", "ResourceId", "SourceKind", "AlarmKind")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL AND status_kind = 'open'");

                    b.ToTable("operator_alarm", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.OperatorAuditLogEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // completed_at is non-nullable here, unlike the task table, so an audit entry
                    // is written with its completion time already known.
                    b.Property<DateTime>("CompletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("completed_at");

                    b.Property<string>("CorrelationId")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("correlation_id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<string>("FailureReason")
                        .HasMaxLength(2048)
                        .HasColumnType("character varying(2048)")
                        .HasColumnName("failure_reason");

                    b.Property<Guid?>("IdDNSSyncApply")
                        .HasColumnType("uuid")
                        .HasColumnName("linked_apply_id");

                    b.Property<string>("OperationType")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("operation_type");

                    b.Property<string>("Outcome")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("outcome");

                    b.Property<string>("RequestSummaryJson")
                        .HasColumnType("jsonb")
                        .HasColumnName("request_summary");

                    b.Property<string>("RequestedByUserId")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("requested_by_user_id");

                    b.Property<string>("ResponseSummaryJson")
                        .HasColumnType("jsonb")
                        .HasColumnName("response_summary");

                    // The target resource id is text up to 1024 characters rather than a uuid, so
                    // any kind of identifier fits.
                    b.Property<string>("TargetResourceId")
                        .IsRequired()
                        .HasMaxLength(1024)
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("target_resource_id");

                    b.Property<string>("TargetResourceLabel")
                        .HasMaxLength(1024)
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("target_resource_label");

                    b.Property<string>("TargetResourceType")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("target_resource_type");

                    b.HasKey("Id");

                    b.HasIndex("CreatedAt");

                    b.HasIndex("IdDNSSyncApply");

                    b.HasIndex("OperationType", "CreatedAt");

                    b.HasIndex("RequestedByUserId", "CreatedAt");

                    // Type, id, then time supports the history of one resource in time order.
                    // Queries by id alone, without the type, cannot use this index.
                    b.HasIndex("TargetResourceType", "TargetResourceId", "CreatedAt");

                    b.ToTable("operator_audit_log", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.PlatformCertificateAuthorityEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<byte[]>("CertificateDer")
                        .IsRequired()
                        .HasColumnType("bytea")
                        .HasColumnName("certificate_der");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<string>("DistinguishedName")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("distinguished_name");

                    b.Property<Guid>("IdCaKeySecret")
                        .HasColumnType("uuid")
                        .HasColumnName("id_ca_key_secret");

                    b.Property<DateTime>("NotAfterUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("not_after");

                    b.Property<DateTime>("NotBeforeUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("not_before");

                    b.Property<string>("ThumbprintSha256")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("thumbprint_sha256");

                    b.HasKey("Id");

                    b.HasIndex("IdCaKeySecret");

                    b.ToTable("platform_certificate_authority", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.RegistrarProviderEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<string>("DomainsSyncError")
                        .HasMaxLength(2048)
                        .HasColumnType("character varying(2048)")
                        .HasColumnName("domains_sync_error");

                    b.Property<string>("DomainsSyncStatus")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("domains_sync_status");

                    b.Property<string>("EnvironmentKind")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("environment_kind");

                    b.Property<Guid?>("IdEncryptedSecret")
                        .HasColumnType("uuid")
                        .HasColumnName("credential_secret_id");

                    b.Property<DateTime?>("LastDomainsSyncAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_domains_sync_at_utc");

                    b.Property<string>("Name")
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("name");

                    b.Property<DateTime?>("NextDomainsSyncAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("next_domains_sync_at_utc");

                    b.Property<string>("ProviderType")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("provider_type");

                    b.Property<string>("ResellerUsername")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("reseller_username");

                    b.Property<string>("ServerAddress")
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("server_address");

                    b.HasKey("Id");

                    b.HasIndex("IdEncryptedSecret");

                    b.ToTable("registrar_provider", (string)null);
                });

            // Relationships are declared after all entities. Cascade rules act only on real
            // deletes. Setting deleted_at does nothing to dependent rows, so soft-deleting an
            // agent leaves its credentials live.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentCredentialEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.AgentEntity", "Agent")
                        .WithMany("Credentials")
                        .HasForeignKey("IdAgent")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Agent");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentEnrollmentTokenEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.AgentEntity", "Agent")
                        .WithMany("EnrollmentTokens")
                        .HasForeignKey("IdAgent")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Agent");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentGroupAgentEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.AgentEntity", "Agent")
                        .WithMany()
                        .HasForeignKey("IdAgent")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.AgentGroupEntity", "AgentGroup")
                        .WithMany("Members")
                        .HasForeignKey("IdAgentGroup")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Agent");

                    b.Navigation("AgentGroup");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentGroupConditionEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.AgentGroupEntity", "AgentGroup")
                        .WithMany("Conditions")
                        .HasForeignKey("IdAgentGroup")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("AgentGroup");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentIdentityCertificateAuthorityEntity", b =>
                {
                    // Restrict means PostgreSQL refuses to delete a secret or platform CA still
                    // referenced by an agent-identity authority. Dependents must be removed first.
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.EncryptedSecretEntity", "CaKeySecret")
                        .WithMany()
                        .HasForeignKey("IdCaKeySecret")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.PlatformCertificateAuthorityEntity", "PlatformCa")
                        .WithMany()
                        .HasForeignKey("IdPlatformCa")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("CaKeySecret");

                    b.Navigation("PlatformCa");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentObservationEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.AgentEntity", "Agent")
                        .WithMany()
                        .HasForeignKey("IdAgent")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Agent");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentOperationalIssueEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.AgentEntity", "Agent")
                        .WithMany()
                        .HasForeignKey("IdAgent")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Agent");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CaProfileBackendEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.CaProfileEntity", "CaProfile")
                        .WithMany("Backends")
                        .HasForeignKey("IdCaProfile")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // The credential secret is optional here. Deleting the secret clears the
                    // reference and leaves the backend in place.
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.EncryptedSecretEntity", "CredentialSecret")
                        .WithMany()
                        .HasForeignKey("IdCredentialSecret")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("CaProfile");

                    b.Navigation("CredentialSecret");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CertificateCaStateEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.CertificateEntity", "Certificate")
                        .WithMany()
                        .HasForeignKey("IdCertificate")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Certificate");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CertificateEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.AgentEntity", "Agent")
                        .WithMany()
                        .HasForeignKey("IdAgent")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // WithOne with the foreign key on the certificate makes this one-to-one,
                    // backed by the unique index on id_certificate_request. Hard-deleting the
                    // request deletes its certificate.
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.CertificateRequestEntity", "CertificateRequest")
                        .WithOne()
                        .HasForeignKey("AlreLio.Shared.Persistence.Catalogue.CertificateEntity", "IdCertificateRequest")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.ManagedCertificateEntity", "ManagedCertificate")
                        .WithMany()
                        .HasForeignKey("IdManagedCertificate")
                        .OnDelete(DeleteBehavior.SetNull);

                    // Both self-references clear the link on delete rather than cascading, so
                    // removing one certificate never deletes others in its chain.
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.CertificateEntity", "PredecessorCertificate")
                        .WithMany()
                        .HasForeignKey("IdPredecessorCertificate")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.CertificateEntity", "SuccessorCertificate")
                        .WithMany()
                        .HasForeignKey("IdSuccessorCertificate")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("Agent");

                    b.Navigation("CertificateRequest");

                    b.Navigation("ManagedCertificate");

                    b.Navigation("PredecessorCertificate");

                    b.Navigation("SuccessorCertificate");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CertificatePolicyEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.CaProfileEntity", "CaProfile")
                        .WithMany()
                        .HasForeignKey("IdCaProfile")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSDomainEntity", "DNSDomain")
                        .WithMany()
                        .HasForeignKey("IdDNSDomain")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("CaProfile");

                    b.Navigation("DNSDomain");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CertificatePolicyGrantEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.AgentGroupEntity", "AgentGroup")
                        .WithMany("PolicyGrants")
                        .HasForeignKey("IdAgentGroup")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.CertificatePolicyEntity", "CertificatePolicy")
                        .WithMany("Grants")
                        .HasForeignKey("IdCertificatePolicy")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("AgentGroup");

                    b.Navigation("CertificatePolicy");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CertificateRequestEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.AgentEntity", "Agent")
                        .WithMany()
                        .HasForeignKey("IdAgent")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // A null navigation name means the relationship exists only as a foreign key
                    // with no property on the entity.
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.CaProfileEntity", null)
                        .WithMany()
                        .HasForeignKey("IdCaProfile")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.CaProfileBackendEntity", null)
                        .WithMany()
                        .HasForeignKey("IdCaProfileBackendUsed")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.EncryptedSecretEntity", "CsrSecret")
                        .WithMany()
                        .HasForeignKey("IdCsrSecret")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.ManagedCertificateEntity", "ManagedCertificate")
                        .WithMany()
                        .HasForeignKey("IdManagedCertificate")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.AlreLioTaskEntity", "ProcessingAlreLioTask")
                        .WithMany()
                        .HasForeignKey("IdProcessingAlreLioTask")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("Agent");

                    b.Navigation("CsrSecret");

                    b.Navigation("ManagedCertificate");

                    b.Navigation("ProcessingAlreLioTask");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AlreLioTaskLogEntryEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.AlreLioTaskEntity", "AlreLioTask")
                        .WithMany()
                        .HasForeignKey("IdAlreLioTask")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("AlreLioTask");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSDomainEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.RegistrarProviderEntity", "RegistrarProvider")
                        .WithMany()
                        .HasForeignKey("IdRegistrarProvider")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("RegistrarProvider");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSDomainProviderLinkEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSDomainEntity", "DNSDomain")
                        .WithMany("ProviderLinks")
                        .HasForeignKey("IdDNSDomain")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSProviderEntity", "DNSProvider")
                        .WithMany("DomainLinks")
                        .HasForeignKey("IdDNSProvider")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("DNSDomain");

                    b.Navigation("DNSProvider");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSProviderEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.EncryptedSecretEntity", "CredentialSecret")
                        .WithMany()
                        .HasForeignKey("IdEncryptedSecret")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("CredentialSecret");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSRecordEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSDomainEntity", "DNSDomain")
                        .WithMany("Records")
                        .HasForeignKey("IdDNSDomain")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSProviderEntity", "SourceProvider")
                        .WithMany("SourcedRecords")
                        .HasForeignKey("IdDNSProvider")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("DNSDomain");

                    b.Navigation("SourceProvider");
                });

            // Deleting a provider cascades to its decisions and zone apply ops. Deleting a zone
            // apply op only clears provider_op_id on the decisions.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSSyncApplyDecisionEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSProviderEntity", "DNSProvider")
                        .WithMany()
                        .HasForeignKey("IdDNSProvider")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSSyncApplyEntity", "DNSSyncApply")
                        .WithMany("Decisions")
                        .HasForeignKey("IdDNSSyncApply")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSZoneApplyOpEntity", "ProviderOp")
                        .WithMany()
                        .HasForeignKey("IdDNSZoneApplyOp")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("DNSProvider");

                    b.Navigation("DNSSyncApply");

                    b.Navigation("ProviderOp");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSSyncApplyEntity", b =>
                {
                    // Hard-deleting a domain cascades to its sync runs, and through them to their
                    // decisions and zone apply ops.
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSDomainEntity", "DNSDomain")
                        .WithMany("SyncApplies")
                        .HasForeignKey("IdDNSDomain")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.AlreLioTaskEntity", "LinkedAlreLioTask")
                        .WithMany()
                        .HasForeignKey("IdLinkedAlreLioTask")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.AlreLioTaskEntity", "TrackingAlreLioTask")
                        .WithMany()
                        .HasForeignKey("IdTrackingAlreLioTask")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("DNSDomain");

                    b.Navigation("LinkedAlreLioTask");

                    b.Navigation("TrackingAlreLioTask");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSZoneApplyOpEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSProviderEntity", "DNSProvider")
                        .WithMany()
                        .HasForeignKey("IdDNSProvider")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSSyncApplyEntity", "DNSSyncApply")
                        .WithMany("ZoneApplyOps")
                        .HasForeignKey("IdDNSSyncApply")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("DNSProvider");

                    b.Navigation("DNSSyncApply");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DomainDnssecStateEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSDomainEntity", "DNSDomain")
                        .WithMany()
                        .HasForeignKey("IdDNSDomain")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("DNSDomain");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DomainRegistrationStateEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSDomainEntity", "DNSDomain")
                        .WithMany()
                        .HasForeignKey("IdDNSDomain")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("DNSDomain");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.LicensingHubBindingEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.EncryptedSecretEntity", "HubCredentialSecret")
                        .WithMany()
                        .HasForeignKey("IdHubCredentialSecret")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.EncryptedSecretEntity", "LicenseAssertionSecret")
                        .WithMany()
                        .HasForeignKey("IdLicenseAssertionSecret")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.EncryptedSecretEntity", "LicenseAttachTokenSecret")
                        .WithMany()
                        .HasForeignKey("IdLicenseAttachTokenSecret")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("HubCredentialSecret");

                    b.Navigation("LicenseAssertionSecret");

                    b.Navigation("LicenseAttachTokenSecret");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.ManagedCertificateEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.CaProfileEntity", "CaProfile")
                        .WithMany()
                        .HasForeignKey("IdCaProfile")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSDomainEntity", "DNSDomain")
                        .WithMany("Certificates")
                        .HasForeignKey("IdDNSDomain")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("CaProfile");

                    b.Navigation("DNSDomain");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.OperatorAuditLogEntity", b =>
                {
                    // An audit entry survives deletion of its linked sync run, with
                    // linked_apply_id set to null.
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSSyncApplyEntity", "DNSSyncApply")
                        .WithMany()
                        .HasForeignKey("IdDNSSyncApply")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("DNSSyncApply");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.PlatformCertificateAuthorityEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.EncryptedSecretEntity", "CaKeySecret")
                        .WithMany()
                        .HasForeignKey("IdCaKeySecret")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("CaKeySecret");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.RegistrarProviderEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.EncryptedSecretEntity", "CredentialSecret")
                        .WithMany()
                        .HasForeignKey("IdEncryptedSecret")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("CredentialSecret");
                });

            // The navigation blocks at the end name the collection side of relationships already
            // declared above. They add no new foreign keys.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentEntity", b =>
                {
                    b.Navigation("Credentials");

                    b.Navigation("EnrollmentTokens");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentGroupEntity", b =>
                {
                    b.Navigation("Conditions");

                    b.Navigation("Members");

                    b.Navigation("PolicyGrants");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CaProfileEntity", b =>
                {
                    b.Navigation("Backends");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CertificatePolicyEntity", b =>
                {
                    b.Navigation("Grants");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSDomainEntity", b =>
                {
                    b.Navigation("Certificates");

                    b.Navigation("ProviderLinks");

                    b.Navigation("Records");

                    b.Navigation("SyncApplies");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSProviderEntity", b =>
                {
                    b.Navigation("DomainLinks");

                    b.Navigation("SourcedRecords");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSSyncApplyEntity", b =>
                {
                    b.Navigation("Decisions");

                    b.Navigation("ZoneApplyOps");
                });
#pragma warning restore 612, 618
        }
    }
}
