/*
 * Creates the atlas_ripe_measurement table with a uuid primary key and two non-unique indexes
 * filtered on deleted_at, and drops the table on rollback. Up must create the table before its
 * indexes, since they refer to its columns. Rows with deleted_at set stay in the table but drop
 * out of both indexes.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AlreLioDbContext))]
    [Migration("20260610165524_AtlasRipeMeasurement")]
    public partial class AtlasRipeMeasurement : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Creates the measurement table. msm_id is nullable, so a row can exist before a
            // measurement number is assigned. atlas_traceroute_hop_geo_id and agent_id carry no
            // foreign keys here.
            migrationBuilder.CreateTable(
                name: "atlas_ripe_measurement",
                columns: table => new
                {
                    id  = table.Column<Guid>(type: "uuid", nullable: false),
                    msm_id                  = table.Column<int>(type: "integer", nullable: true),
                    purpose_kind            = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    target_ipv4             = table.Column<string>(type: "character varying(45)", maxLength: 45, nullable: false),
                    atlas_traceroute_hop_geo_id = table.Column<Guid>(type: "uuid", nullable: true),
                    agent_id                = table.Column<Guid>(type: "uuid", nullable: true),
                    status_kind             = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    submitted_at_utc        = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    completed_at_utc        = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    created_at_utc          = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    deleted_at              = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // The key covers id alone, and no database default is declared for it, so each
                    // insert must supply the Guid itself.
                    table.PrimaryKey("PK_atlas_ripe_measurement", x => x.id);
                });

            // The filter means the index holds only rows whose deleted_at is NULL; a query can use
            // it only when it also asks for deleted_at IS NULL. Because it is not unique, several
            // live rows may share one msm_id.
            migrationBuilder.CreateIndex(
                name: "IX_atlas_ripe_measurement_msm_id",
                table: "atlas_ripe_measurement",
                column: "msm_id",
                unique: false,
                filter: "deleted_at IS NULL");

            // Also non-unique, so one target address can have any number of measurements.
            migrationBuilder.CreateIndex(
                name: "IX_atlas_ripe_measurement_target_ipv4",
                table: "atlas_ripe_measurement",
                column: "target_ipv4",
                unique: false,
                filter: "deleted_at IS NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table removes its indexes and every stored row with it, so no separate
            // DropIndex calls are needed.
            migrationBuilder.DropTable(
                name: "atlas_ripe_measurement");
        }
    }
}
