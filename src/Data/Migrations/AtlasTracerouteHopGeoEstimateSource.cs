/*
 * Schema migration that lets a row in atlas_traceroute_hop_geo point at another row of the same
 * table and record an estimate source kind of up to 32 characters. Up adds the two nullable
 * columns, an index and a self-referencing foreign key, and Down removes them in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AlreLioDbContext))]
    [Migration("20260611073200_AtlasTracerouteHopGeoEstimateSource")]
    public partial class AtlasTracerouteHopGeoEstimateSource : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows take null and need no default value; null means the row
            // names no canonical row.
            migrationBuilder.AddColumn<Guid>(
                name: "canonical_traceroute_hop_geo_id",
                table: "atlas_traceroute_hop_geo",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "estimate_source_kind",
                table: "atlas_traceroute_hop_geo",
                type: "character varying(32)",
                maxLength: 32,
                nullable: true);

            // Indexes the referencing column so rows that share a canonical row can be found
            // without a full table scan.
            migrationBuilder.CreateIndex(
                name: "IX_atlas_traceroute_hop_geo_canonical_traceroute_hop_geo_id",
                table: "atlas_traceroute_hop_geo",
                column: "canonical_traceroute_hop_geo_id");

            // With Restrict, deleting a row that other rows still name as canonical fails instead
            // of clearing or deleting those rows.
            migrationBuilder.AddForeignKey(
                name: "FK_atlas_traceroute_hop_geo_atlas_traceroute_hop_geo_canonical~",
                table: "atlas_traceroute_hop_geo",
                column: "canonical_traceroute_hop_geo_id",
                principalTable: "atlas_traceroute_hop_geo",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key depends on the column, so it is dropped before the column.
            migrationBuilder.DropForeignKey(
                name: "FK_atlas_traceroute_hop_geo_atlas_traceroute_hop_geo_canonical~",
                table: "atlas_traceroute_hop_geo");

            migrationBuilder.DropIndex(
                name: "IX_atlas_traceroute_hop_geo_canonical_traceroute_hop_geo_id",
                table: "atlas_traceroute_hop_geo");

            migrationBuilder.DropColumn(
                name: "canonical_traceroute_hop_geo_id",
                table: "atlas_traceroute_hop_geo");

            // Dropping this column discards any values stored in it.
            migrationBuilder.DropColumn(
                name: "estimate_source_kind",
                table: "atlas_traceroute_hop_geo");
        }
    }
}
