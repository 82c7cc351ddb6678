/*
 * Adds a nullable INT organisation_id column to notification_templates with a non-unique index on
 * it, and rollback removes both in reverse order.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelnoFen.Worker.Migrations
{
    /// <inheritdoc />
    public partial class AddOrgIdInTemplates : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, rows already in the table stay valid without an
            // organisation.
            migrationBuilder.AddColumn<int>(
                name: "organisation_id",
                table: "notification_templates",
                type: "INT",
                nullable: true);

            // Down passes this exact index name to DropIndex, so a rename here must be repeated
            // there.
            migrationBuilder.CreateIndex(
                name: "IX_notification_templates_organisation_id",
                table: "notification_templates",
                column: "organisation_id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped before its column, which undoes Up step by step in reverse.
            migrationBuilder.DropIndex(
                name: "IX_notification_templates_organisation_id",
                table: "notification_templates");

            migrationBuilder.DropColumn(
                name: "organisation_id",
                table: "notification_templates");
        }
    }
}
