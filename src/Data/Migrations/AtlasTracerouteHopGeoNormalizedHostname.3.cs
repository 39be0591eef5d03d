/*
 * Adds a nullable, indexed NormalizedHostname column of at most 64 characters to the
 * AtlasTracerouteHopGeos table, and Down removes both in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AlreLio.Data.Migrations
{
    [DbContext(typeof(AlreLioDbContext))]
    [Migration("20260612103504_AtlasTracerouteHopGeoNormalizedHostname")]
    public partial class AtlasTracerouteHopGeoNormalizedHostname : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, the column needs no default, so existing rows simply hold null after
            // the upgrade.
            migrationBuilder.AddColumn<string>(
                name: "NormalizedHostname",
                table: "AtlasTracerouteHopGeos",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true);

            // The index is not unique, so several hops may share one hostname or be null.
            migrationBuilder.CreateIndex(
                name: "IX_AtlasTracerouteHopGeos_NormalizedHostname",
                table: "AtlasTracerouteHopGeos",
                column: "NormalizedHostname");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped first because it is built on the column removed next.
            migrationBuilder.DropIndex(
                name: "IX_AtlasTracerouteHopGeos_NormalizedHostname",
                table: "AtlasTracerouteHopGeos");

            migrationBuilder.DropColumn(
                name: "NormalizedHostname",
                table: "AtlasTracerouteHopGeos");
        }
    }
}
