/*
 * Removes two text columns from the atlas_traceroute_hop_geo table when applied and adds them back
 * on rollback, so Up and Down mirror each other.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AlreLioDbContext))]
    [Migration("20260617054039_RemoveAtlasHopGeoConfidenceAndEstimateSource")]
    public partial class RemoveAtlasHopGeoConfidenceAndEstimateSource : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards its stored values, and Down brings back only the column,
            // not its data.
            migrationBuilder.DropColumn(
                name: "confidence_kind",
                table: "atlas_traceroute_hop_geo");

            migrationBuilder.DropColumn(
                name: "estimate_source_kind",
                table: "atlas_traceroute_hop_geo");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so rows that already exist need a default value when it
            // is re-added.
            migrationBuilder.AddColumn<string>(
                name: "confidence_kind",
                table: "atlas_traceroute_hop_geo",
                type: "character varying(32)",
                maxLength: 32,
                nullable: false,
                defaultValue: "");

            // The column is nullable, so existing rows can be left null and no default is needed.
            migrationBuilder.AddColumn<string>(
                name: "estimate_source_kind",
                table: "atlas_traceroute_hop_geo",
                type: "character varying(32)",
                maxLength: 32,
                nullable: true);
        }
    }
}
