using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AlreLioDbContext))]
    [Migration("20260701090000_CloudHost")]
    public partial class CloudHost : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Provisioning columns come later with CloudHostProvisionStatus.
            migrationBuilder.CreateTable(
                name: "cloud_host",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    id_agent = table.Column<Guid>(type: "uuid", nullable: false),
                    enabled = table.Column<bool>(type: "boolean", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // id_agent has no foreign key, so the database neither checks it against agent
                    // nor removes these rows when an agent is deleted.
                    table.PrimaryKey("PK_cloud_host", x => x.id);
                });

            // The index is non-unique, so one agent can own several cloud_host rows. It only
            // speeds up lookups by agent.
            migrationBuilder.CreateIndex(
                name: "IX_cloud_host_id_agent",
                table: "cloud_host",
                column: "id_agent");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also drops IX_cloud_host_id_agent, so Down needs no separate
            // DropIndex.
            migrationBuilder.DropTable(
                name: "cloud_host");
        }
    }
}
