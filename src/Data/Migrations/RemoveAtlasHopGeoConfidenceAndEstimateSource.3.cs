/*
 * Drops two columns from the atlas_path_hops table when applied and re-adds them when rolled back;
 * the two methods mirror each other so the schema round-trips, but the dropped values do not.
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
            // Dropping a column discards its stored values, so a later rollback cannot bring them
            // back.
            migrationBuilder.DropColumn(
                name: "GeoConfidence",
                table: "atlas_path_hops");

            migrationBuilder.DropColumn(
                name: "EstimateSource",
                table: "atlas_path_hops");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing rows need a default; each row gets 1, not
            // its earlier value.
            migrationBuilder.AddColumn<int>(
                name: "GeoConfidence",
                table: "atlas_path_hops",
                type: "integer",
                nullable: false,
                defaultValue: 1);

            // Likewise, every existing row is filled with "ripe" on rollback.
            migrationBuilder.AddColumn<string>(
                name: "EstimateSource",
                table: "atlas_path_hops",
                type: "text",
                nullable: false,
                defaultValue: "ripe");
        }
    }
}
