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
            // The column is nullable, so existing cache rows keep a null hostname after this step
            // and no backfill runs here.
            migrationBuilder.AddColumn<string>(
                name: "hostname",
                table: "atlas_asn_enrichment_cache",
                type: "character varying(512)",
                maxLength: 512,
                nullable: true);

            // Only id, hop_ip, geo_provider, geo_confidence, geo_version, geo_computed_at and
            // created_at are required, so a row can exist with no coordinates, city, country or
            // hostname.
            migrationBuilder.CreateTable(
                name: "atlas_traceroute_hop_geo",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    hop_ip = table.Column<string>(type: "character varying(45)", maxLength: 45, nullable: false),
                    hop_latitude = table.Column<double>(type: "double precision", nullable: true),
                    hop_longitude = table.Column<double>(type: "double precision", nullable: true),
                    hop_city = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                    hop_country = table.Column<string>(type: "character varying(2)", maxLength: 2, nullable: true),
                    hop_hostname = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: true),
                    geo_provider = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    geo_confidence = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    quality_score = table.Column<double>(type: "double precision", nullable: true),
                    geo_version = table.Column<int>(type: "integer", nullable: false),
                    enrichment_version = table.Column<int>(type: "integer", nullable: true),
                    rtt_class = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    geo_computed_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The key is a uuid with no database default, so every insert must supply id
                    // itself.
                    table.PrimaryKey("PK_atlas_traceroute_hop_geo", x => x.id);
                });

            // The unique index allows at most one row per hop_ip, so a second insert for the same
            // address fails and callers must update the existing row instead; it also serves
            // lookups by address.
            migrationBuilder.CreateIndex(
                name: "IX_atlas_traceroute_hop_geo_hop_ip",
                table: "atlas_traceroute_hop_geo",
                column: "hop_ip",
                unique: true);
        }
    }
}
