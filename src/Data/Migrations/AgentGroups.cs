/*
 * Adds PostgreSQL tables for agent groups, their regex conditions, their agent memberships, and
 * one observation row per agent, and Down removes them again. Up creates the parent table
 * agent_group first, so the later foreign keys on agent_group_agent and agent_group_condition have
 * a target. The existing agent table is referenced by foreign keys but is neither created nor
 * dropped here. Groups, memberships and conditions carry a nullable deleted_at for soft deletion,
 * and the filtered unique indexes enforce uniqueness only among rows that are not soft-deleted.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AlreLioDbContext))]
    [Migration("20260602141500_AgentGroups")]
    public partial class AgentGroups : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // condition_mode and group_kind are stored as short strings capped at 8 and 16
            // characters, so any value written to them must fit those lengths. A null deleted_at
            // means the group is live.
            migrationBuilder.CreateTable(
                name: "agent_group",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    condition_mode = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    description = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: true),
                    group_kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    refreshed_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_agent_group", x => x.id);
                });

            // Each row holds nullable hostname and OS details for one agent. Deleting the agent
            // deletes its observation through the cascade.
            migrationBuilder.CreateTable(
                name: "agent_observation",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    agent_id = table.Column<Guid>(type: "uuid", nullable: false),
                    hostname = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: true),
                    os = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    os_kernel = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_agent_observation", x => x.id);
                    table.ForeignKey(
                        name: "FK_agent_observation_agent_agent_id",
                        column: x => x.agent_id,
                        principalTable: "agent",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Membership rows have their own uuid key rather than a composite key, so a pair can
            // appear in several rows as long as at most one of them has a null deleted_at.
            // source_kind records how the membership arose, in at most 16 characters.
            migrationBuilder.CreateTable(
                name: "agent_group_agent",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    agent_id = table.Column<Guid>(type: "uuid", nullable: false),
                    agent_group_id = table.Column<Guid>(type: "uuid", nullable: false),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    source_kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_agent_group_agent", x => x.id);
                    table.ForeignKey(
                        name: "FK_agent_group_agent_agent_agent_id",
                        column: x => x.agent_id,
                        principalTable: "agent",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    // A hard delete of a group removes its membership rows, and deleting an agent
                    // removes them too through the key above. Soft-deleting a group by setting
                    // deleted_at triggers neither cascade.
                    table.ForeignKey(
                        name: "FK_agent_group_agent_agent_group_agent_group_id",
                        column: x => x.agent_group_id,
                        principalTable: "agent_group",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each condition pairs a parameter name, up to 128 characters, with a regex of up to
            // 2048 characters. Cascade deletion removes a group's conditions when the group row
            // itself is deleted.
            migrationBuilder.CreateTable(
                name: "agent_group_condition",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    agent_group_id = table.Column<Guid>(type: "uuid", nullable: false),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    parameter = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    regex = table.Column<string>(type: "character varying(2048)", maxLength: 2048, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_agent_group_condition", x => x.id);
                    table.ForeignKey(
                        name: "FK_agent_group_condition_agent_group_agent_group_id",
                        column: x => x.agent_group_id,
                        principalTable: "agent_group",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The filter restricts uniqueness to live rows: if a group named X has deleted_at set,
            // a new group named X can still be inserted, but two live groups named X cannot
            // coexist.
            migrationBuilder.CreateIndex(
                name: "IX_agent_group_name",
                table: "agent_group",
                column: "name",
                unique: true,
                filter: "deleted_at IS NULL");

            // An agent can be a live member of a given group only once, while soft-deleted
            // membership rows for the same pair may pile up. The column order puts agent_group_id
            // first, which serves lookups by group.
            migrationBuilder.CreateIndex(
                name: "IX_agent_group_agent_agent_group_id_agent_id",
                table: "agent_group_agent",
                columns: new[] { "agent_group_id", "agent_id" },
                unique: true,
                filter: "deleted_at IS NULL");

            // The composite index leads with agent_group_id, so this separate index serves queries
            // and cascade deletes that filter by agent alone.
            migrationBuilder.CreateIndex(
                name: "IX_agent_group_agent_agent_id",
                table: "agent_group_agent",
                column: "agent_id");

            migrationBuilder.CreateIndex(
                name: "IX_agent_group_condition_agent_group_id",
                table: "agent_group_condition",
                column: "agent_group_id");

            // Being unique and unfiltered, this index allows at most one observation row per
            // agent, whether live or not.
            migrationBuilder.CreateIndex(
                name: "IX_agent_observation_agent_id",
                table: "agent_observation",
                column: "agent_id",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables are dropped child-first: both tables referencing agent_group go before it,
            // because PostgreSQL rejects dropping a table that other foreign keys still reference.
            migrationBuilder.DropTable(
                name: "agent_group_agent");

            migrationBuilder.DropTable(
                name: "agent_group_condition");

            migrationBuilder.DropTable(
                name: "agent_observation");

            // Dropped last, once no foreign key points at it anymore.
            migrationBuilder.DropTable(
                name: "agent_group");
        }
    }
}
