/*
 * Registers the table, column and index mapping of the Atlas entities on the EF Core model
 * builder, with one Entity block per type inside a single Apply call. Each block names the table,
 * maps each property to a snake_case column, sets Id as the key and caps string lengths. Enum
 * properties go through AtlasEnumStorage converters so they are stored as text. Soft deletion
 * appears in two forms: some entities get a global query filter on DeletedAt, while others only
 * leave deleted rows out of their filtered indexes. The one relationship mapped here is the self
 * reference from a hop to its canonical hop.
 */
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Atlas;

/// <summary>
/// Maps the Atlas entities to their snake_case tables. Enum columns hold snake_case text written by
/// <see cref="AtlasEnumStorage" />; the Atlas tables carry no foreign keys to the catalogue tables.
/// </summary>
internal static class AtlasEntityConfiguration
{
    /// <summary>
    /// Called with the context's ModelBuilder while the model is being built. Each block configures
    /// a different entity type and none refers to another's settings, so the blocks do not depend
    /// on their order.
    /// </summary>
    internal static void Apply(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<AtlasAgentMeshProfileEntity>(e =>
        {
            e.ToTable("atlas_agent_mesh_profile");
            e.Property(x => x.Id).HasColumnName("id");
            e.HasKey(x => x.Id);
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at_utc");
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            e.Property(x => x.Enabled).HasColumnName("enabled");
            e.Property(x => x.IdAgent).HasColumnName("agent_id");
            e.Property(x => x.IdAtlasPop).HasColumnName("atlas_pop_id");
            // The converter writes the enum as snake_case text, so every AtlasMeshRoleKind name
            // must fit within the 32-character limit set here. IsRequired makes the column
            // non-nullable.
            e.Property(x => x.RoleKind).HasColumnName("role_kind").HasMaxLength(32).IsRequired().HasConversion(AtlasEnumStorage.Converter<AtlasMeshRoleKind>());
            e.Property(x => x.SentinelBackup).HasColumnName("sentinel_backup");
            e.Property(x => x.SiteHint).HasColumnName("site_hint").HasMaxLength(256);
            // Unique only among rows whose deleted_at is NULL, so an agent has at most one live
            // mesh profile while any number of soft-deleted profiles for it may remain. This
            // entity has no query filter, so its queries also return deleted rows unless they test
            // DeletedAt themselves.
            e.HasIndex(x => x.IdAgent).IsUnique().HasFilter("deleted_at IS NULL");
        });

        modelBuilder.Entity<AtlasAgentNetworkInventoryEntity>(e =>
        {
            e.ToTable("atlas_agent_network_inventory");
            e.Property(x => x.Id).HasColumnName("id");
            e.HasKey(x => x.Id);
            e.Property(x => x.CollectedAtUtc).HasColumnName("collected_at_utc");
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at_utc");
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            // 45 characters is the longest textual form of an IPv6 address (an IPv4-mapped one),
            // so this column and the other 45-length address columns can hold either address
            // family.
            e.Property(x => x.GatewayIpv4).HasColumnName("gateway_ipv4").HasMaxLength(45);
            e.Property(x => x.IdAgent).HasColumnName("agent_id");
            // The JSON is stored as plain text in a non-nullable column, with no length cap.
            e.Property(x => x.PayloadJson).HasColumnName("payload_json").IsRequired();
            e.Property(x => x.PrimaryAsn).HasColumnName("primary_asn");
            e.Property(x => x.PrimaryInterfaceIpv4).HasColumnName("primary_interface_ipv4").HasMaxLength(45);
            e.Property(x => x.PrimaryPublicIpv4).HasColumnName("primary_public_ipv4").HasMaxLength(45);
            e.Property(x => x.PublicEgressIpv4).HasColumnName("public_egress_ipv4").HasMaxLength(45);
            // Not unique, so an agent may have many live inventory rows; the filter keeps
            // soft-deleted rows out of the index.
            e.HasIndex(x => x.IdAgent).HasFilter("deleted_at IS NULL");
        });

        modelBuilder.Entity<AtlasAsnEnrichmentCacheEntity>(e =>
        {
            e.ToTable("atlas_asn_enrichment_cache");
            e.Property(x => x.Id).HasColumnName("id");
            e.HasKey(x => x.Id);
            e.Property(x => x.Asn).HasColumnName("asn");
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at_utc");
            e.Property(x => x.ExpiresAtUtc).HasColumnName("expires_at_utc");
            e.Property(x => x.Hostname).HasColumnName("hostname").HasMaxLength(512);
            // Lookup key of the cache row; required, and 128 characters at most.
            e.Property(x => x.LookupKey).HasColumnName("lookup_key").HasMaxLength(128).IsRequired();
            // Unique across all rows with no deleted_at filter, so inserting a second row with an
            // existing key fails and a refresh has to update the existing row. ExpiresAtUtc is
            // mapped but nothing in this mapping enforces it.
            e.HasIndex(x => x.LookupKey).IsUnique();
        });

        modelBuilder.Entity<AtlasGeoReferenceTargetEntity>(e =>
        {
            e.ToTable("atlas_geo_reference_target");
            // Soft-deleted rows are hidden from every query unless IgnoreQueryFilters is used.
            e.HasQueryFilter(x => x.DeletedAt == null);
            e.Property(x => x.Id).HasColumnName("id");
            e.HasKey(x => x.Id);
            e.Property(x => x.Asn).HasColumnName("asn");
            // Not marked required, so the column is nullable when the property type allows null.
            // Every AtlasCarrierKind name must fit in 16 characters.
            e.Property(x => x.CarrierKind).HasColumnName("carrier_kind").HasMaxLength(16).HasConversion(AtlasEnumStorage.Converter<AtlasCarrierKind>());
            e.Property(x => x.City).HasColumnName("city").HasMaxLength(128);
            // Two characters, which fits a two-letter country code.
            e.Property(x => x.CountryCode).HasColumnName("country_code").HasMaxLength(2);
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at_utc");
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            e.Property(x => x.ExternalId).HasColumnName("external_id").HasMaxLength(128);
            e.Property(x => x.Hostname).HasColumnName("hostname").HasMaxLength(512);
            e.Property(x => x.Ipv4).HasColumnName("ipv4").HasMaxLength(45);
            e.Property(x => x.Ipv6).HasColumnName("ipv6").HasMaxLength(45);
            e.Property(x => x.IsActive).HasColumnName("is_active");
            e.Property(x => x.Latitude).HasColumnName("latitude");
            e.Property(x => x.Longitude).HasColumnName("longitude");
            e.Property(x => x.Name).HasColumnName("name").HasMaxLength(256).IsRequired();
            e.Property(x => x.Priority).HasColumnName("priority");
            e.Property(x => x.RipeLastNoResponseAtUtc).HasColumnName("ripe_last_no_response_at_utc");
            e.Property(x => x.RipeLastResponseAtUtc).HasColumnName("ripe_last_response_at_utc");
            // Unlike carrier_kind, the source kind is required, so each reference target must
            // carry one.
            e.Property(x => x.SourceKind).HasColumnName("source_kind").HasMaxLength(32).IsRequired().HasConversion(AtlasEnumStorage.Converter<AtlasGeoReferenceSourceKind>());
        });

        modelBuilder.Entity<AtlasIncidentEntity>(e =>
        {
            e.ToTable("atlas_incident");
            e.Property(x => x.Id).HasColumnName("id");
            e.HasKey(x => x.Id);
            // Classification names can be up to 64 characters, double the limit of the other kind
            // columns.
            e.Property(x => x.ClassificationKind).HasColumnName("classification_kind").HasMaxLength(64).IsRequired().HasConversion(AtlasEnumStorage.Converter<AtlasIncidentClassificationKind>());
            e.Property(x => x.Confidence).HasColumnName("confidence");
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at_utc");
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            e.Property(x => x.EvidenceJson).HasColumnName("evidence_json").IsRequired();
            e.Property(x => x.IdAtlasPop).HasColumnName("atlas_pop_id");
            e.Property(x => x.OpenedAtUtc).HasColumnName("opened_at_utc");
            e.Property(x => x.ResolvedAtUtc).HasColumnName("resolved_at_utc");
            e.Property(x => x.Severity).HasColumnName("severity");
            // Unlike the other kind columns, StatusKind gets no AtlasEnumStorage converter, so it
            // is stored with the default mapping of its own CLR type.
            e.Property(x => x.StatusKind).HasColumnName("status_kind").HasMaxLength(32).IsRequired();
        });

        modelBuilder.Entity<AtlasMeasurementPlanRevisionEntity>(e =>
        {
            e.ToTable("atlas_measurement_plan_revision");
            e.Property(x => x.Id).HasColumnName("id");
            e.HasKey(x => x.Id);
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at_utc");
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            e.Property(x => x.IdAgent).HasColumnName("agent_id");
            e.Property(x => x.PlanHash).HasColumnName("plan_hash").HasMaxLength(128).IsRequired();
            e.Property(x => x.PlanJson).HasColumnName("plan_json").IsRequired();
            // Not unique: an agent keeps many live plan revisions, told apart by id and plan_hash.
            e.HasIndex(x => x.IdAgent).HasFilter("deleted_at IS NULL");
        });

        modelBuilder.Entity<AtlasPopEntity>(e =>
        {
            e.ToTable("atlas_pop");
            // No relationship is mapped from the atlas_pop_id columns of other tables to this one.
            // A pop that this filter hides can therefore still be referenced by mesh profiles,
            // incidents, subnets and best-RTT rows.
            e.HasQueryFilter(x => x.DeletedAt == null);
            e.Property(x => x.Id).HasColumnName("id");
            e.HasKey(x => x.Id);
            e.Property(x => x.City).HasColumnName("city").HasMaxLength(128);
            e.Property(x => x.CountryCode).HasColumnName("country_code").HasMaxLength(2);
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at_utc");
            e.Property(x => x.DeclaredLatitude).HasColumnName("declared_latitude");
            e.Property(x => x.DeclaredLongitude).HasColumnName("declared_longitude");
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            e.Property(x => x.EstimatedLatitude).HasColumnName("estimated_latitude");
            e.Property(x => x.EstimatedLongitude).HasColumnName("estimated_longitude");
            e.Property(x => x.GeoRadiusKm).HasColumnName("geo_radius_km");
            e.Property(x => x.GeoTriangulatedAtUtc).HasColumnName("geo_triangulated_at_utc");
            // Required text status of geo triangulation, kept next to the estimated coordinates
            // and radius.
            e.Property(x => x.GeoTriangulationStatusKind).HasColumnName("geo_triangulation_status_kind").HasMaxLength(32).IsRequired().HasConversion(AtlasEnumStorage.Converter<AtlasGeoTriangulationStatusKind>());
            e.Property(x => x.IdAtlasRegion).HasColumnName("atlas_region_id");
            e.Property(x => x.Name).HasColumnName("name").HasMaxLength(256).IsRequired();
            // Required, with the enum name stored as text of at most 32 characters.
            e.Property(x => x.PopConfidenceKind).HasColumnName("pop_confidence_kind").HasMaxLength(32).IsRequired().HasConversion(AtlasEnumStorage.Converter<AtlasPopConfidenceKind>());
        });

        modelBuilder.Entity<AtlasRegionEntity>(e =>
        {
            e.ToTable("atlas_region");
            e.HasQueryFilter(x => x.DeletedAt == null);
            e.Property(x => x.Id).HasColumnName("id");
            e.HasKey(x => x.Id);
            e.Property(x => x.Code).HasColumnName("code").HasMaxLength(32);
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at_utc");
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            e.Property(x => x.Name).HasColumnName("name").HasMaxLength(256).IsRequired();
            // Not unique, so two live regions may share a name. The filter keeps soft-deleted
            // regions out of the index.
            e.HasIndex(x => x.Name).HasFilter("deleted_at IS NULL");
        });

        modelBuilder.Entity<AtlasRipeMeasurementEntity>(e =>
        {
            e.ToTable("atlas_ripe_measurement");
            e.Property(x => x.Id).HasColumnName("id");
            e.HasKey(x => x.Id);
            e.Property(x => x.CompletedAtUtc).HasColumnName("completed_at_utc");
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at_utc");
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            e.Property(x => x.IdAgent).HasColumnName("agent_id");
            // Plain id column with no foreign key mapped, so a measurement can point at a hop geo
            // id that no longer exists.
            e.Property(x => x.IdAtlasTracerouteHopGeo).HasColumnName("atlas_traceroute_hop_geo_id");
            e.Property(x => x.MsmId).HasColumnName("msm_id");
            e.Property(x => x.PurposeKind).HasColumnName("purpose_kind").HasMaxLength(32).IsRequired().HasConversion(AtlasEnumStorage.Converter<AtlasRipeMeasurementPurposeKind>());
            e.Property(x => x.RequestedProbeId).HasColumnName("requested_probe_id");
            e.Property(x => x.StatusKind).HasColumnName("status_kind").HasMaxLength(32).IsRequired().HasConversion(AtlasEnumStorage.Converter<AtlasRipeMeasurementStatusKind>());
            e.Property(x => x.SubmittedAtUtc).HasColumnName("submitted_at_utc");
            e.Property(x => x.TargetIpv4).HasColumnName("target_ipv4").HasMaxLength(45).IsRequired();
            // Both indexes cover live rows only. They serve lookups by RIPE measurement id and by
            // target address; neither prevents duplicates.
            e.HasIndex(x => x.MsmId).HasFilter("deleted_at IS NULL");
            e.HasIndex(x => x.TargetIpv4).HasFilter("deleted_at IS NULL");
        });

        modelBuilder.Entity<AtlasSubnetEntity>(e =>
        {
            e.ToTable("atlas_subnet");
            e.HasQueryFilter(x => x.DeletedAt == null);
            e.Property(x => x.Id).HasColumnName("id");
            e.HasKey(x => x.Id);
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at_utc");
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            e.Property(x => x.IdAtlasPop).HasColumnName("atlas_pop_id");
            e.Property(x => x.Prefix).HasColumnName("prefix").HasMaxLength(64).IsRequired();
        });

        modelBuilder.Entity<AtlasTracerouteHopGeoEntity>(e =>
        {
            e.ToTable("atlas_traceroute_hop_geo");
            e.Property(x => x.Id).HasColumnName("id");
            e.HasKey(x => x.Id);
            e.Property(x => x.Asn).HasColumnName("asn");
            // Same 16-character, optional carrier kind as on the geo reference targets.
            e.Property(x => x.CarrierKind).HasColumnName("carrier_kind").HasMaxLength(16).HasConversion(AtlasEnumStorage.Converter<AtlasCarrierKind>());
            e.Property(x => x.City).HasColumnName("city").HasMaxLength(128);
            e.Property(x => x.CountryCode).HasColumnName("country_code").HasMaxLength(2);
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at_utc");
            e.Property(x => x.GeoRadiusKm).HasColumnName("geo_radius_km");
            // Required, because each hop row is identified by its IP address.
            e.Property(x => x.HopIp).HasColumnName("hop_ip").HasMaxLength(45).IsRequired();
            e.Property(x => x.Hostname).HasColumnName("hostname").HasMaxLength(512);
            e.Property(x => x.IdCanonicalTracerouteHopGeo).HasColumnName("canonical_traceroute_hop_geo_id");
            e.Property(x => x.Latitude).HasColumnName("latitude");
            e.Property(x => x.Longitude).HasColumnName("longitude");
            e.Property(x => x.NormalizedHostname).HasColumnName("normalized_hostname").HasMaxLength(512);
            e.Property(x => x.RefinementStatusKind).HasColumnName("refinement_status_kind").HasMaxLength(32).IsRequired().HasConversion(AtlasEnumStorage.Converter<AtlasHopRefinementStatusKind>());
            e.Property(x => x.ResolvedAtUtc).HasColumnName("resolved_at_utc");
            e.Property(x => x.SampleCount).HasColumnName("sample_count");
            e.Property(x => x.UpdatedAtUtc).HasColumnName("updated_at_utc");
            // Unique with no filter: this entity has no DeletedAt mapping, so there is exactly one
            // row per hop IP for the lifetime of the table.
            e.HasIndex(x => x.HopIp).IsUnique();
            // Indexes the self-referencing column, which the Restrict check reads whenever a hop
            // is deleted and which lookups of all hops sharing one canonical hop use.
            e.HasIndex(x => x.IdCanonicalTracerouteHopGeo);
            e.HasIndex(x => x.NormalizedHostname);
            // A canonical hop cannot be deleted while other hops still point at it.
            e.HasOne<AtlasTracerouteHopGeoEntity>()
                .WithMany()
                .HasForeignKey(x => x.IdCanonicalTracerouteHopGeo)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<AtlasTriangulationContributorBestRttEntity>(e =>
        {
            e.ToTable("atlas_triangulation_contributor_best_rtt");
            e.Property(x => x.Id).HasColumnName("id");
            e.HasKey(x => x.Id);
            e.Property(x => x.BestDetectedAtUtc).HasColumnName("best_detected_at_utc");
            e.Property(x => x.BestRttMs).HasColumnName("best_rtt_ms");
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at_utc");
            e.Property(x => x.IdAtlasPop).HasColumnName("atlas_pop_id");
            e.Property(x => x.LandmarkId).HasColumnName("landmark_id");
            // ProbeSourceKind, SampleKind and TargetKind are stored without a converter, unlike
            // the other kind columns in this mapping.
            e.Property(x => x.ProbeSourceKind).HasColumnName("probe_source_kind").HasMaxLength(16).IsRequired();
            e.Property(x => x.SampleCountTotal).HasColumnName("sample_count_total");
            e.Property(x => x.SampleKind).HasColumnName("sample_kind").HasMaxLength(32).IsRequired();
            e.Property(x => x.SourceAgentId).HasColumnName("source_agent_id");
            e.Property(x => x.TargetIp).HasColumnName("target_ip").HasMaxLength(45);
            e.Property(x => x.TargetKind).HasColumnName("target_kind").HasMaxLength(32).IsRequired();
            e.Property(x => x.UpdatedAtUtc).HasColumnName("updated_at_utc");
            e.HasIndex(x => x.IdAtlasPop);
            e.HasIndex(x => x.TargetIp);
            // At most one row can exist for each combination of these seven columns, so a new best
            // RTT for a combination that already exists has to update that row rather than insert
            // another.
            e.HasIndex(x => new { x.TargetKind, x.TargetIp, x.IdAtlasPop, x.ProbeSourceKind, x.SampleKind, x.SourceAgentId, x.LandmarkId }).IsUnique();
        });
    }
}
