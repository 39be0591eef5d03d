using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AlreLioDbContext))]
    [Migration("20260610090000_AgentOperationalIssue")]
    public partial class AgentOperationalIssue : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "agent_operational_issue",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    id_agent = table.Column<Guid>(type: "uuid", nullable: false),
                    issue_kind = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    summary = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    updated_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_agent_operational_issue", x => x.id);
                    // This table names the column id_agent, unlike agent_id in the group tables.
                    // Hard-deleting an agent removes its issues.
                    table.ForeignKey(
                        name: "FK_agent_operational_issue_agent_id_agent",
                        column: x => x.id_agent,
                        principalTable: "agent",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One row per agent and issue kind. Reporting the same kind again must update the row,
            // not insert. The index leads with id_agent, so it also serves lookups by agent.
            migrationBuilder.CreateIndex(
                name: "IX_agent_operational_issue_id_agent_issue_kind",
                table: "agent_operational_issue",
                columns: new[] { "id_agent", "issue_kind" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index and foreign key go with the table, and all stored issues are lost.
            migrationBuilder.DropTable(
                name: "agent_operational_issue");
        }
    }
}
