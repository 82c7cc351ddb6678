/*
 * Adds a nullable VARCHAR(1000) provider_namespace column to notification_templates on upgrade,
 * and drops it on rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelnoFen.Worker.Migrations
{
    /// <inheritdoc />
    public partial class AddProviderNamespaceColumn : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing rows need no default and read as NULL. The
            // annotation stores the column in utf8mb4.
            migrationBuilder.AddColumn<string>(
                name: "provider_namespace",
                table: "notification_templates",
                type: "VARCHAR(1000)",
                nullable: true)
                .Annotation("MySql:CharSet", "utf8mb4");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops the column and any values written to it.
            migrationBuilder.DropColumn(
                name: "provider_namespace",
                table: "notification_templates");
        }
    }
}
