#pragma warning disable 219, 612, 618
#nullable disable

using System;
using AlreLio.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace AlreLio.Data.Migrations
{
    public partial class AtlasTracerouteHopGeoEstimateSource : Migration
    {
protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.0-preview.2.25163.8")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            modelBuilder.Entity("AlreLio.Shared.Persistence.Atlas.AtlasAgentMeshProfileEntity", b =>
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

                    b.Property<bool>("Enabled")
                        .HasColumnType("boolean")
                        .HasColumnName("enabled");

                    b.Property<Guid>("IdAgent")
                        .HasColumnType("uuid")
                        .HasColumnName("agent_id");

                    b.Property<Guid?>("IdAtlasPop")
                        .HasColumnType("uuid")
                        .HasColumnName("atlas_pop_id");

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

                    b.HasIndex("IdAgent")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL");

                    b.ToTable("atlas_agent_mesh_profile", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Atlas.AtlasAgentNetworkInventoryEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime>("CollectedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("collected_at_utc");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<string>("GatewayIpv4")
                        .HasMaxLength(45)
                        .HasColumnType("character varying(45)")
                        .HasColumnName("gateway_ipv4");

                    b.Property<Guid>("IdAgent")
                        .HasColumnType("uuid")
                        .HasColumnName("agent_id");

                    b.Property<string>("PayloadJson")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("payload_json");

                    b.Property<int?>("PrimaryAsn")
                        .HasColumnType("integer")
                        .HasColumnName("primary_asn");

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

                    b.HasIndex("IdAgent")
                        .HasFilter("deleted_at IS NULL");

                    b.ToTable("atlas_agent_network_inventory", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Atlas.AtlasAsnEnrichmentCacheEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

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

                    b.Property<int>("Priority")
                        .HasColumnType("integer")
                        .HasColumnName("priority");

                    b.Property<string>("SourceKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("source_kind");

                    b.HasKey("Id");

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

                    b.Property<double?>("GeoRadiusKm")
                        .HasColumnType("double precision")
                        .HasColumnName("geo_radius_km");

                    b.Property<DateTime?>("GeoTriangulatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("geo_triangulated_at_utc");

                    b.Property<string>("GeoTriangulationStatusKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("geo_triangulation_status_kind");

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

                    b.HasIndex("Name")
                        .HasFilter("deleted_at IS NULL");

                    b.ToTable("atlas_region", (string)null);
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Atlas.AtlasRipeMeasurementEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime?>("CompletedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("completed_at_utc");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    b.Property<Guid?>("IdAgent")
                        .HasColumnType("uuid")
                        .HasColumnName("agent_id");

                    b.Property<Guid?>("IdAtlasTracerouteHopGeo")
                        .HasColumnType("uuid")
                        .HasColumnName("atlas_traceroute_hop_geo_id");

                    b.Property<int?>("MsmId")
                        .HasColumnType("integer")
                        .HasColumnName("msm_id");

                    b.Property<string>("PurposeKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("purpose_kind");

                    b.Property<string>("StatusKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("status_kind");

                    b.Property<DateTime?>("SubmittedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("submitted_at_utc");

                    b.Property<string>("TargetIpv4")
                        .IsRequired()
                        .HasMaxLength(45)
                        .HasColumnType("character varying(45)")
                        .HasColumnName("target_ipv4");

                    b.HasKey("Id");

                    b.HasIndex("MsmId")
                        .HasFilter("deleted_at IS NULL");

                    b.HasIndex("TargetIpv4")
                        .HasFilter("deleted_at IS NULL");

                    b.ToTable("atlas_ripe_measurement", (string)null);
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

                    b.Property<Guid>("IdAtlasPop")
                        .HasColumnType("uuid")
                        .HasColumnName("atlas_pop_id");

                    b.Property<string>("Prefix")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("prefix");

                    b.HasKey("Id");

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

                    b.Property<string>("EstimateSourceKind")
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("estimate_source_kind");

                    b.Property<double?>("GeoRadiusKm")
                        .HasColumnType("double precision")
                        .HasColumnName("geo_radius_km");

                    b.Property<string>("HopIp")
                        .IsRequired()
                        .HasMaxLength(45)
                        .HasColumnType("character varying(45)")
                        .HasColumnName("hop_ip");

                    b.Property<string>("Hostname")
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("hostname");

                    b.Property<Guid?>("IdCanonicalTracerouteHopGeo")
                        .HasColumnType("uuid")
                        .HasColumnName("canonical_traceroute_hop_geo_id");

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

                    b.Property<int>("SampleCount")
                        .HasColumnType("integer")
                        .HasColumnName("sample_count");

                    b.Property<DateTime>("UpdatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at_utc");

                    b.HasKey("Id");

                    b.HasIndex("HopIp")
                        .IsUnique();

                    b.HasIndex("IdCanonicalTracerouteHopGeo");

                    b.ToTable("atlas_traceroute_hop_geo", (string)null);
                });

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

                    b.Property<Guid>("IdAgent")
                        .HasColumnType("uuid")
                        .HasColumnName("id_agent");

                    b.Property<DateTime>("IssuedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("issued_at");

                    b.Property<DateTime>("NotAfterUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("not_after");

                    b.Property<string>("PublicKeyFingerprintSha256")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("public_key_fingerprint_sha256");

                    b.Property<DateTime?>("RevokedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("revoked_at");

                    b.Property<DateTime?>("SupersededAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("superseded_at_utc");

                    b.Property<string>("ThumbprintSha256")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("thumbprint_sha256");

                    b.HasKey("Id");

                    b.HasIndex("IdAgent");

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

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("status");

                    b.Property<bool?>("TpmPkcs11ReportedAvailable")
                        .HasColumnType("boolean")
                        .HasColumnName("tpm_pkcs11_reported_available");

                    b.Property<bool?>("TpmSealReportedAvailable")
                        .HasColumnType("boolean")
                        .HasColumnName("tpm_seal_reported_available");

                    b.HasKey("Id");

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

                    b.Property<string>("SourceKind")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("source_kind");

                    b.HasKey("Id");

                    b.HasIndex("IdAgent");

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

                    b.Property<int>("Priority")
                        .HasColumnType("integer")
                        .HasColumnName("priority");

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

                    b.HasIndex("IdCertificate")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL");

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

                    b.Property<DateTime?>("RekeyNextRevokeAttemptAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("rekey_next_revoke_attempt_at");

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

                    b.HasIndex("IdCertificateRequest")
                        .IsUnique();

                    b.HasIndex("IdManagedCertificate");

                    b.HasIndex("IdPredecessorCertificate");

                    b.HasIndex("IdSuccessorCertificate");

                    b.HasIndex("IdAgent", "PrimaryDNSName")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL AND status_kind = 'pending_rekey_issuance'");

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

                    b.Property<string>("PrimaryDNSNameExact")
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("primary_dns_name_exact");

                    b.Property<int>("Priority")
                        .HasColumnType("integer")
                        .HasColumnName("priority");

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

                    b.Property<string>("SubjectAlternativeNamesJson")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("subject_alternative_names_json");

                    b.HasKey("Id");

                    b.HasIndex("IdAgent");

                    b.HasIndex("IdCaProfile");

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

                    b.Property<Guid?>("IdDNSZoneApplyOp")
                        .HasColumnType("uuid")
                        .HasColumnName("provider_op_id");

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

                    b.Property<byte[]>("Aad")
                        .IsRequired()
                        .HasColumnType("bytea")
                        .HasColumnName("aad");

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

                    b.Property<DateTimeOffset>("TimestampUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("timestamp_utc");

                    b.HasKey("Id");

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

            modelBuilder.Entity("AlreLio.Shared.Persistence.Atlas.AtlasTracerouteHopGeoEntity", b =>
                {
                    b.HasOne("AlreLio.Shared.Persistence.Atlas.AtlasTracerouteHopGeoEntity", null)
                        .WithMany()
                        .HasForeignKey("IdCanonicalTracerouteHopGeo")
                        .OnDelete(DeleteBehavior.Restrict);
                });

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

                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.CertificateRequestEntity", "CertificateRequest")
                        .WithOne()
                        .HasForeignKey("AlreLio.Shared.Persistence.Catalogue.CertificateEntity", "IdCertificateRequest")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("AlreLio.Shared.Persistence.Catalogue.ManagedCertificateEntity", "ManagedCertificate")
                        .WithMany()
                        .HasForeignKey("IdManagedCertificate")
                        .OnDelete(DeleteBehavior.SetNull);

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
