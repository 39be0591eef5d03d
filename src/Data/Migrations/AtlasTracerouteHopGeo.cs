/*
 * Adds a nullable hostname column to the ASN enrichment cache table and creates
 * atlas_traceroute_hop_geo, which holds one geolocation record per traceroute hop IP. Rows are
 * keyed by a uuid id, and a unique index on hop_ip keeps each address to a single row.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AlreLioDbContext))]
    [Migration("20260609152701_AtlasTracerouteHopGeo")]
    public partial class AtlasTracerouteHopGeo : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable and has no default, existing cache rows simply get
            // null. Its 512-character limit matches the hostname column of the new table.
            migrationBuilder.AddColumn<string>(
                name: "hostname",
                table: "atlas_asn_enrichment_cache",
                type: "character varying(512)",
                maxLength: 512,
                nullable: true);

            // Only id, hop_ip, confidence_kind, refinement_status_kind, sample_count, created_at_utc
            // and updated_at_utc are required, so a row can exist with no coordinates, city,
            // country or hostname.
            migrationBuilder.CreateTable(
                name: "atlas_traceroute_hop_geo",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    hop_ip = table.Column<string>(type: "character varying(45)", maxLength: 45, nullable: false),
                    latitude = table.Column<double>(type: "double precision", nullable: true),
                    longitude = table.Column<double>(type: "double precision", nullable: true),
                    city = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                    country_code = table.Column<string>(type: "character varying(2)", maxLength: 2, nullable: true),
                    hostname = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: true),
                    asn = table.Column<int>(type: "integer", nullable: true),
                    carrier_kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    confidence_kind = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    refinement_status_kind = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    geo_radius_km = table.Column<double>(type: "double precision", nullable: true),
                    sample_count = table.Column<int>(type: "integer", nullable: false),
                    resolved_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    created_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    updated_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The id column has no database default in this migration, so every insert
                    // must supply the uuid itself.
                    table.PrimaryKey("PK_atlas_traceroute_hop_geo", x => x.id);
                });

            // A second row with the same hop_ip fails with a unique violation, so repeat sightings
            // of a hop must update the existing row. Matching is on the exact stored text, so two
            // different spellings of one IPv6 address would count as separate rows. The
            // 45-character limit on hop_ip fits the longest textual IPv6 form.
            migrationBuilder.CreateIndex(
                name: "IX_atlas_traceroute_hop_geo_hop_ip",
                table: "atlas_traceroute_hop_geo",
                column: "hop_ip",
                unique: true);
        }
    }
}
