/*
 * Creates the registrar_provider table in Up and drops it in Down, matching the
 * RegistrarProviderEntity mapping for deleted_at, credential_secret_id and its link to
 * encrypted_secret.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AlreLio.Data.Migrations;

/// <inheritdoc />
public partial class RegistrarProviderCatalogue : Migration
{
   /// <inheritdoc />
   protected override void Up(MigrationBuilder migrationBuilder)
   {
      // id has no database default; the model marks it ValueGeneratedOnAdd, so EF Core supplies
      // the Guid when a row is inserted.
      migrationBuilder.CreateTable(
         name: "registrar_provider",
         columns: table => new
         {
            id = table.Column<Guid>(type: "uuid", nullable: false),
            provider_type = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
            name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
            reseller_username = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
            environment_kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
            server_address = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: true),
            credential_secret_id = table.Column<Guid>(type: "uuid", nullable: true),
            deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
         },
         constraints: table =>
         {
            table.PrimaryKey("PK_registrar_provider", x => x.id);
            // Deleting an encrypted_secret row nulls credential_secret_id instead of deleting the
            // provider, so a provider can remain without a credential.
            table.ForeignKey(
                     name: "FK_registrar_provider_encrypted_secret_credential_secret_id",
                     column: x => x.credential_secret_id,
                     principalTable: "encrypted_secret",
                     principalColumn: "id",
                     onDelete: ReferentialAction.SetNull);
         });

      // Indexes the foreign key so lookups by secret, and the null-out on secret deletion, avoid
      // scanning the table.
      migrationBuilder.CreateIndex(
         name: "IX_registrar_provider_credential_secret_id",
         table: "registrar_provider",
         column: "credential_secret_id");
   }

   /// <inheritdoc />
   protected override void Down(MigrationBuilder migrationBuilder)
   {
      // Dropping the table also removes its index and foreign key; the referenced encrypted_secret
      // rows stay.
      migrationBuilder.DropTable(
         name: "registrar_provider");
   }
}
