using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AlreLio.Data.Migrations;

/// <inheritdoc />
public partial class InitialCatalogue : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Drops every table the initial migration created, running in reverse dependency order:
        // tables holding foreign keys go before the tables they reference, so no drop fails on a
        // live constraint. Keep this order when adding or moving tables.
        migrationBuilder.DropTable(
            name: "agent_credential");

        migrationBuilder.DropTable(
            name: "agent_enrollment_token");

        migrationBuilder.DropTable(
            name: "certificate_ca_state");

        migrationBuilder.DropTable(
            name: "certificate_policy_grant");

        migrationBuilder.DropTable(
            name: "alrelio_task_log_entry");

        migrationBuilder.DropTable(
            name: "dns_domain_dns_provider");

        migrationBuilder.DropTable(
            name: "dns_record");

        migrationBuilder.DropTable(
            name: "dns_sync_apply_decision");

        migrationBuilder.DropTable(
            name: "kmc_audit_log");

        migrationBuilder.DropTable(
            name: "licensing_hub_binding");

        migrationBuilder.DropTable(
            name: "licensing_install");

        migrationBuilder.DropTable(
            name: "operator_audit_log");

        // Child tables such as certificate policy grants and CA state are already gone, so the
        // referenced certificate, policy and authority tables can be dropped from here on.
        migrationBuilder.DropTable(
            name: "platform_certificate_authority");

        migrationBuilder.DropTable(
            name: "certificate");

        migrationBuilder.DropTable(
            name: "certificate_policy");

        migrationBuilder.DropTable(
            name: "dns_zone_apply_op");

        migrationBuilder.DropTable(
            name: "certificate_request");

        migrationBuilder.DropTable(
            name: "dns_provider");

        migrationBuilder.DropTable(
            name: "dns_sync_apply");

        // Agent credentials and enrollment tokens were dropped earlier, so nothing references
        // agent when it is removed here.
        migrationBuilder.DropTable(
            name: "agent");

        migrationBuilder.DropTable(
            name: "ca_profile_backend");

        migrationBuilder.DropTable(
            name: "managed_certificate");

        migrationBuilder.DropTable(
            name: "task");

        migrationBuilder.DropTable(
            name: "encrypted_secret");

        // Dropped after ca_profile_backend so no backend row still points at a profile.
        migrationBuilder.DropTable(
            name: "ca_profile");

        // Dropped last because domain-provider links and records referencing it are already gone.
        migrationBuilder.DropTable(
            name: "dns_domain");
    }
}
