/*
 * Replaces the per-domain registration attention columns on domain_registration_state with a
 * general operator_alarm table, one row per open alarm on a resource. Up creates the table and its
 * soft-delete-aware indexes, then copies the existing state: each string in the "Kinds" array of
 * attention_kinds_json becomes an open 'dns_domain' alarm, and a true contacts_change_pending flag
 * becomes a 'contacts_changed' alarm. Severity comes from a CASE on the kind, for example
 * 'expired' gives 0, 'lookup_failed' gives 5 and any unlisted kind gives 6. Down restores both
 * columns from the open alarms before dropping the table.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AlreLioDbContext))]
    [Migration("20260608091329_OperatorAlarm")]
    public partial class OperatorAlarm : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // resolved_at_utc and resolved_by_user_id are nullable because copied alarms start
            // open and leave them unset; deleted_at marks a soft delete, and every index below
            // filters on it being null.
            migrationBuilder.CreateTable(
                name: "operator_alarm",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    resource_type = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    resource_id = table.Column<Guid>(type: "uuid", nullable: false),
                    resource_label = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                    alarm_kind = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    source_kind = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    status_kind = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    severity = table.Column<int>(type: "integer", nullable: false),
                    opened_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    resolved_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    resolved_by_user_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    created_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // The copy in Up fills id with gen_random_uuid(), so no existing key is
                    // reused.
                    table.PrimaryKey("PK_operator_alarm", x => x.id);
                });

            // Serves lookups of all live alarms for one resource, such as one DNS domain.
            migrationBuilder.CreateIndex(
                name: "IX_operator_alarm_resource_type_resource_id",
                table: "operator_alarm",
                columns: new[] { "resource_type", "resource_id" },
                filter: "deleted_at IS NULL");

            // Allows at most one open, non-deleted alarm per resource, source and kind. The second
            // INSERT in Up checks NOT EXISTS for this reason, because a domain whose Kinds array
            // already held 'contacts_changed' and whose pending flag was true would otherwise get
            // a second open row and fail here.
            migrationBuilder.CreateIndex(
                name: "IX_operator_alarm_resource_type_resource_id_source_kind_alarm_~",
                table: "operator_alarm",
                columns: new[] { "resource_type", "resource_id", "source_kind", "alarm_kind" },
                unique: true,
                filter: "deleted_at IS NULL AND status_kind = 'open'");

            // Supports listing live alarms by status in order of when they opened. The copy sets
            // opened_at_utc from last_checked_at_utc, then created_at_utc, then the current UTC
            // time, whichever is first non-null.
            migrationBuilder.CreateIndex(
                name: "IX_operator_alarm_status_kind_opened_at_utc",
                table: "operator_alarm",
                columns: new[] { "status_kind", "opened_at_utc" },
                filter: "deleted_at IS NULL");

            // Migrate open DNS-domain registration attention to the generic alarm table.
            migrationBuilder.Sql(
                @"INSERT INTO operator_alarm (
    id,
    resource_type,
    resource_id,
    resource_label,
    alarm_kind,
    source_kind,
    status_kind,
    severity,
    opened_at_utc,
    created_at_utc)
SELECT
    gen_random_uuid(),
    'dns_domain',
    s.id_dns_domain,
    COALESCE(d.dns_name, s.id_dns_domain::text),
    kind.value,
    'domain_registration',
    'open',
    CASE kind.value
        WHEN 'expired' THEN 0
        WHEN 'expiring_soon' THEN 1
        WHEN 'transfer_lock_off' THEN 2
        WHEN 'contacts_incomplete' THEN 3
        WHEN 'contacts_changed' THEN 3
        WHEN 'registration_incomplete' THEN 4
        WHEN 'lookup_failed' THEN 5
        ELSE 6
    END,
    COALESCE(s.last_checked_at_utc, s.created_at_utc, NOW() AT TIME ZONE 'UTC'),
    COALESCE(s.created_at_utc, NOW() AT TIME ZONE 'UTC')
FROM domain_registration_state s
LEFT JOIN dns_domain d ON d.id = s.id_dns_domain
CROSS JOIN LATERAL jsonb_array_elements_text(
    CASE
        WHEN s.attention_kinds_json IS NULL OR s.attention_kinds_json = '' THEN '[]'::jsonb
        ELSE s.attention_kinds_json::jsonb -> 'Kinds'
    END) AS kind(value)
WHERE s.deleted_at IS NULL
  AND kind.value IS NOT NULL
  AND kind.value <> '';

INSERT INTO operator_alarm (
    id,
    resource_type,
    resource_id,
    resource_label,
    alarm_kind,
    source_kind,
    status_kind,
    severity,
    opened_at_utc,
    created_at_utc)
SELECT
    gen_random_uuid(),
    'dns_domain',
    s.id_dns_domain,
    COALESCE(d.dns_name, s.id_dns_domain::text),
    'contacts_changed',
    'domain_registration',
    'open',
    3,
    COALESCE(s.last_checked_at_utc, s.created_at_utc, NOW() AT TIME ZONE 'UTC'),
    COALESCE(s.created_at_utc, NOW() AT TIME ZONE 'UTC')
FROM domain_registration_state s
LEFT JOIN dns_domain d ON d.id = s.id_dns_domain
WHERE s.deleted_at IS NULL
  AND s.contacts_change_pending = TRUE
  AND NOT EXISTS (
      SELECT 1
      FROM operator_alarm oa
      WHERE oa.resource_type = 'dns_domain'
        AND oa.resource_id = s.id_dns_domain
        AND oa.source_kind = 'domain_registration'
        AND oa.alarm_kind = 'contacts_changed'
        AND oa.status_kind = 'open'
        AND oa.deleted_at IS NULL);");

            // The column is dropped only after the SQL above has read it, so moving these drops
            // earlier would lose the data being moved.
            migrationBuilder.DropColumn(
                name: "attention_kinds_json",
                table: "domain_registration_state");

            // Any pending contact change has already become a 'contacts_changed' alarm by this
            // point.
            migrationBuilder.DropColumn(
                name: "contacts_change_pending",
                table: "domain_registration_state");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The column comes back non-null with default "[]", which is the value that rows
            // without a matching open alarm and soft-deleted rows keep, since the UPDATE below
            // only touches joined live rows.
            migrationBuilder.AddColumn<string>(
                name: "attention_kinds_json",
                table: "domain_registration_state",
                type: "text",
                nullable: false,
                defaultValue: "[]");

            // Defaults to false, and the second UPDATE below sets it to true only where an open
            // 'contacts_changed' alarm exists.
            migrationBuilder.AddColumn<bool>(
                name: "contacts_change_pending",
                table: "domain_registration_state",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Rebuilds the JSON as {"Kinds":[...]} per domain, ordering kinds by severity and then
            // by name. For example, open 'lookup_failed' (5) and 'expired' (0) alarms give
            // {"Kinds":["expired","lookup_failed"]}. Resolved and deleted alarms are left out.
            migrationBuilder.Sql(
                @"UPDATE domain_registration_state s
SET attention_kinds_json = COALESCE(agg.kinds_json, '{""Kinds"":[]}')
FROM (
    SELECT
        oa.resource_id,
        json_build_object(
            'Kinds',
            json_agg(oa.alarm_kind ORDER BY oa.severity, oa.alarm_kind)
        )::text AS kinds_json
    FROM operator_alarm oa
    WHERE oa.resource_type = 'dns_domain'
      AND oa.source_kind = 'domain_registration'
      AND oa.status_kind = 'open'
      AND oa.deleted_at IS NULL
    GROUP BY oa.resource_id
) agg
WHERE s.id_dns_domain = agg.resource_id
  AND s.deleted_at IS NULL;

UPDATE domain_registration_state s
SET contacts_change_pending = TRUE
WHERE s.deleted_at IS NULL
  AND EXISTS (
      SELECT 1
      FROM operator_alarm oa
      WHERE oa.resource_type = 'dns_domain'
        AND oa.resource_id = s.id_dns_domain
        AND oa.source_kind = 'domain_registration'
        AND oa.alarm_kind = 'contacts_changed'
        AND oa.status_kind = 'open'
        AND oa.deleted_at IS NULL);");

            // The table is dropped last because both UPDATEs above read from it.
            migrationBuilder.DropTable(
                name: "operator_alarm");
        }
    }
}
