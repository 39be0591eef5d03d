/*
 * Adds a nullable normalized_hostname column of up to 512 characters to atlas_traceroute_hop_geo
 * and indexes it; Down removes both in reverse order.
 */
#nullable disable

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace AlreLio.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(AlreLioDbContext))]
[Migration("20260612103504_AtlasTracerouteHopGeoNormalizedHostname")]
public partial class AtlasTracerouteHopGeoNormalizedHostname : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Being nullable, existing rows simply get null, so no default value is needed.
        migrationBuilder.AddColumn<string>(
            name: "normalized_hostname",
            table: "atlas_traceroute_hop_geo",
            type: "character varying(512)",
            maxLength: 512,
            nullable: true);

        // The index is not unique, so many rows may share one hostname.
        migrationBuilder.CreateIndex(
            name: "IX_atlas_traceroute_hop_geo_normalized_hostname",
            table: "atlas_traceroute_hop_geo",
            column: "normalized_hostname");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The index depends on the column, so it must be dropped first.
        migrationBuilder.DropIndex(
            name: "IX_atlas_traceroute_hop_geo_normalized_hostname",
            table: "atlas_traceroute_hop_geo");

        // Any stored hostnames are lost here.
        migrationBuilder.DropColumn(
            name: "normalized_hostname",
            table: "atlas_traceroute_hop_geo");
    }
}
