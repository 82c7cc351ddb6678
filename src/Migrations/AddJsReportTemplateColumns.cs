/*
 * Adds two nullable columns to notification_templates: an optional jsreport template id and a
 * version to pin. Each column carries a database comment on how it is read, and rollback drops
 * both columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelnoFen.Worker.Migrations
{
    /// <inheritdoc />
    public partial class AddJsReportTemplateColumns : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get NULL here. Per the column comment, a NULL keeps their email body
            // coming from the body column.
            migrationBuilder.AddColumn<string>(
                name: "jsreport_template_id",
                table: "notification_templates",
                type: "VARCHAR(100)",
                nullable: true,
                comment: "When set, the email body is rendered by jsreport using this template instead of the body column")
                .Annotation("MySql:CharSet", "utf8mb4");

            // This INT needs no charset annotation. Per its comment, a NULL version means the
            // latest jsreport version is used.
            migrationBuilder.AddColumn<int>(
                name: "jsreport_template_version",
                table: "notification_templates",
                type: "INT",
                nullable: true,
                comment: "Optional jsreport template version to pin; the latest version is used when null");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // No index or constraint ties the two columns together, so they can be dropped in
            // either order.
            migrationBuilder.DropColumn(
                name: "jsreport_template_id",
                table: "notification_templates");

            migrationBuilder.DropColumn(
                name: "jsreport_template_version",
                table: "notification_templates");
        }
    }
}
