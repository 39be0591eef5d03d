using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AlreLio.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(AlreLioDbContext))]
[Migration("20260613090000_AtlasTriangulationContributorBestRtt")]
public partial class AtlasTriangulationContributorBestRtt : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "atlas_triangulation_contributor_best_rtt",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                best_detected_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                best_rtt_ms = table.Column<double>(type: "double precision", nullable: false),
                created_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atlas_pop_id = table.Column<Guid>(type: "uuid", nullable: true),
                landmark_id = table.Column<Guid>(type: "uuid", nullable: true),
                probe_source_kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                sample_count_total = table.Column<int>(type: "integer", nullable: false),
                sample_kind = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                source_agent_id = table.Column<Guid>(type: "uuid", nullable: true),
                target_ip = table.Column<string>(type: "character varying(45)", maxLength: 45, nullable: true),
                target_kind = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                updated_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_atlas_triangulation_contributor_best_rtt", x => x.id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_atlas_triangulation_contributor_best_rtt_atlas_pop_id",
            table: "atlas_triangulation_contributor_best_rtt",
            column: "atlas_pop_id");

        migrationBuilder.CreateIndex(
            name: "IX_atlas_triangulation_contributor_best_rtt_target_ip",
            table: "atlas_triangulation_contributor_best_rtt",
            column: "target_ip");

        migrationBuilder.CreateIndex(
            name: "IX_atlas_triangulation_contributor_best_rtt_target_kind_target~",
            table: "atlas_triangulation_contributor_best_rtt",
            columns: new[] { "target_kind", "target_ip", "atlas_pop_id", "probe_source_kind", "sample_kind", "source_agent_id", "landmark_id" },
            unique: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "atlas_triangulation_contributor_best_rtt");
    }
}
