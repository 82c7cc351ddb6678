/*
 * Creates the notification_templates table with its indexes on channel, event type and version;
 * the later migrations add the provider namespace, organisation and jsreport columns. Rollback
 * drops the table.
 */
using System;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelnoFen.Worker.Migrations
{
    /// <inheritdoc />
    public partial class CreateNotificationTemplates : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Sets the database default character set to utf8mb4. The table and each string column
            // below also carry the same annotation, so their character set does not rely on this
            // default.
            migrationBuilder.AlterDatabase()
                .Annotation("MySql:CharSet", "utf8mb4");

            // The four VARCHAR(500) columns entity_type, event_type, channel and provider are NOT
            // NULL. So are version, created_on, modified_on and status, which have no default, so
            // every insert must give them. The TINYINT status column holds the sbyte record status
            // that the repository compares with RecordStatus.Active. The variables text is stored
            // as a column comment. Any column changed here must also be changed in the Designer
            // snapshot, so that the model EF compares against matches the table.
            migrationBuilder.CreateTable(
                name: "notification_templates",
                columns: table => new
                {
                    id = table.Column<int>(type: "INT", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    entity_type = table.Column<string>(type: "VARCHAR(500)", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    event_type = table.Column<string>(type: "VARCHAR(500)", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    description = table.Column<string>(type: "VARCHAR(1000)", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    channel = table.Column<string>(type: "VARCHAR(500)", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    provider = table.Column<string>(type: "VARCHAR(500)", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    local_file_path = table.Column<string>(type: "VARCHAR(1000)", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    provider_template_sid = table.Column<string>(type: "VARCHAR(1000)", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    subject = table.Column<string>(type: "TEXT", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    body = table.Column<string>(type: "TEXT", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    variables = table.Column<string>(type: "TEXT", nullable: true, comment: "List of comma (,) or semicolon (;) separated variables to be replaced in template")
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    html_preview = table.Column<string>(type: "TEXT", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    version = table.Column<int>(type: "INT", nullable: false),
                    created_on = table.Column<DateTime>(type: "DATETIME", nullable: false),
                    modified_on = table.Column<DateTime>(type: "DATETIME", nullable: false),
                    status = table.Column<sbyte>(type: "TINYINT", nullable: false)
                },
                constraints: table =>
                {
                    // The key is the auto-increment id column, made an identity column by the
                    // annotation on it above.
                    table.PrimaryKey("PK_notification_templates", x => x.id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // None of the three indexes is unique, so several rows may share a channel, an event
            // type and a version. The repository's lookups filter on event type and channel and
            // order by version.
            migrationBuilder.CreateIndex(
                name: "IX_notification_templates_channel",
                table: "notification_templates",
                column: "channel");

            migrationBuilder.CreateIndex(
                name: "IX_notification_templates_event_type",
                table: "notification_templates",
                column: "event_type");

            migrationBuilder.CreateIndex(
                name: "IX_notification_templates_version",
                table: "notification_templates",
                column: "version");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its three indexes and every stored template; nothing
            // is kept on rollback.
            migrationBuilder.DropTable(
                name: "notification_templates");
        }
    }
}
