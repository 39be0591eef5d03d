/*
 * An EF Core migration that adds a nullable integer column requested_probe_id to
 * atlas_ripe_measurement when applied and drops it on rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;


namespace AlreLio.Data.Migrations;

/// <summary>
/// RIPE Atlas measurements: adds the nullable column that persists the creator-supplied probe id.
/// </summary>
[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AlreLioDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20260611175014_AddAtlasRipeMeasurementRequestedProbeId")]
public partial class AddAtlasRipeMeasurementRequestedProbeId : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is nullable, so existing rows need no default value and stay null.
        migrationBuilder.AddColumn<int>(
            name: "requested_probe_id",
            table: "atlas_ripe_measurement",
            type: "integer",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back deletes the column and every requested probe id stored in it.
        migrationBuilder.DropColumn(
            name: "requested_probe_id",
            table: "atlas_ripe_measurement");
    }
}
