using AlreLio.Shared.Enums;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    public partial class AgentGroups : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses the AgentGroups migration; any rows in these tables are lost.
            migrationBuilder.DropTable(
                name: "agent_group_agent");

            migrationBuilder.DropTable(
                name: "agent_group_condition");

            migrationBuilder.DropTable(
                name: "agent_observation");

            // Dropped last so the membership and condition tables that may reference agent_group
            // are gone first; reordering could make the drop fail on a foreign key.
            migrationBuilder.DropTable(
                name: "agent_group");
        }
    }
}
