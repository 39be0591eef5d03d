using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <summary>
    /// Adds per-target RIPE Atlas probe response timestamps:
    /// the last time a probe responded and the last time it did not respond
    /// for each geo reference target.
    /// Additive only — no changes to prior migrations or seeded data.
    /// </summary>
    [DbContext(typeof(AlreLioDbContext))]
    [Migration("20260617044805_AtlasRipeProbeResponseTracking")]
    public partial class AtlasRipeProbeResponseTracking : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable so existing rows need no backfill: both timestamps stay null until a probe
            // answers or fails, and null means no outcome of that kind has been recorded yet.
            migrationBuilder.AddColumn<DateTime>(
                name: "ripe_last_no_response_at_utc",
                table: "atlas_geo_reference_target",
                type: "timestamp with time zone",
                nullable: true);

            // "timestamp with time zone" stores an absolute instant, so Npgsql expects DateTime
            // values of kind Utc when writing.
            migrationBuilder.AddColumn<DateTime>(
                name: "ripe_last_response_at_utc",
                table: "atlas_geo_reference_target",
                type: "timestamp with time zone",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any recorded probe timestamps; rolling back and
            // reapplying leaves every row null.
            migrationBuilder.DropColumn(
                name: "ripe_last_no_response_at_utc",
                table: "atlas_geo_reference_target");

            migrationBuilder.DropColumn(
                name: "ripe_last_response_at_utc",
                table: "atlas_geo_reference_target");
        }
    }
}
