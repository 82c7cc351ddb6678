/*
 * Records the Entity Framework Core model as of the latest migration. When a new migration is
 * added, the current model is compared with this snapshot and only the differences are emitted. It
 * describes one entity mapped to notification_templates, with an auto-increment integer key,
 * explicit MySQL column types and names, four NOT NULL string columns and four non-unique indexes.
 * It must stay in step with the entity class, or the next migration will carry spurious or missing
 * changes.
 */
#nullable disable

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using VelnoFen.Worker.Data;

#nullable disable

namespace VelnoFen.Worker.Migrations
{
    [DbContext(typeof(DatabaseContext))]
    partial class DatabaseContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
   #pragma warning disable 612, 618
            // The 64-character identifier limit matches MySQL's, so names that EF derives for keys
            // and indexes are shortened to fit.
            modelBuilder
                .HasAnnotation("ProductVersion", "9.0.3")
                .HasAnnotation("Relational:MaxIdentifierLength", 64);

            // Sets auto-increment as the default value-generation strategy for integer keys across
            // the model.
            MySqlModelBuilderExtensions.AutoIncrementColumns(modelBuilder);

            // The entity is named by its full type name as a string, so the snapshot does not bind
            // to the CLR class itself.
            modelBuilder.Entity("VelnoFen.Worker.Entities.Models.NotificationTemplatesDbo", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INT")
                        .HasColumnName("id");

                    // Together with ValueGeneratedOnAdd, this makes id an AUTO_INCREMENT column:
                    // inserts leave Id at 0 and read back the value that MySQL assigns.
                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(b.Property<int>("Id"));

                    b.Property<string>("Body")
                        .HasColumnType("TEXT")
                        .HasColumnName("body");

                    // Channel is stored as text here although the entity property is the
                    // NotificationChannel enum, so the column holds a string form of that enum.
                    b.Property<string>("Channel")
                        .IsRequired()
                        .HasColumnType("VARCHAR(500)")
                        .HasColumnName("channel");

                    // Both timestamps are non-nullable DATETIME columns, so every row must carry a
                    // value for each.
                    b.Property<DateTime>("CreatedOn")
                        .HasColumnType("DATETIME")
                        .HasColumnName("created_on");

                    b.Property<string>("Description")
                        .HasColumnType("VARCHAR(1000)")
                        .HasColumnName("description");

                    b.Property<string>("EntityType")
                        .IsRequired()
                        .HasColumnType("VARCHAR(500)")
                        .HasColumnName("entity_type");

                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasColumnType("VARCHAR(500)")
                        .HasColumnName("event_type");

                    b.Property<string>("HtmlPreview")
                        .HasColumnType("TEXT")
                        .HasColumnName("html_preview");

                    b.Property<string>("JsReportTemplateId")
                        .HasColumnType("VARCHAR(100)")
                        .HasColumnName("jsreport_template_id")
                        .HasComment("When set, the email body is rendered by jsreport using this template instead of the body column");

                    b.Property<int?>("JsReportTemplateVersion")
                        .HasColumnType("INT")
                        .HasColumnName("jsreport_template_version")
                        .HasComment("Optional jsreport template version to pin; the latest version is used when null");

                    b.Property<string>("LocalFilePath")
                        .HasColumnType("VARCHAR(1000)")
                        .HasColumnName("local_file_path");

                    b.Property<DateTime>("ModifiedOn")
                        .HasColumnType("DATETIME")
                        .HasColumnName("modified_on");

                    b.Property<int?>("OrganisationId")
                        .HasColumnType("INT")
                        .HasColumnName("organisation_id");

                    b.Property<string>("Provider")
                        .IsRequired()
                        .HasColumnType("VARCHAR(500)")
                        .HasColumnName("provider");

                    b.Property<string>("ProviderNamespace")
                        .HasColumnType("VARCHAR(1000)")
                        .HasColumnName("provider_namespace");

                    b.Property<string>("ProviderTemplateSid")
                        .HasColumnType("VARCHAR(1000)")
                        .HasColumnName("provider_template_sid");

                    // Status is kept as a signed byte in TINYINT, which is how the entity's
                    // RecordStatus enum is stored, so its values must fit in -128 to 127.
                    b.Property<sbyte>("Status")
                        .HasColumnType("TINYINT")
                        .HasColumnName("status");

                    b.Property<string>("Subject")
                        .HasColumnType("TEXT")
                        .HasColumnName("subject");

                    b.Property<string>("Variables")
                        .HasColumnType("TEXT")
                        .HasColumnName("variables")
                        .HasComment("List of comma (,) or semicolon (;) separated variables to be replaced in template");

                    b.Property<int>("Version")
                        .HasColumnType("INT")
                        .HasColumnName("version");

                    b.HasKey("Id");

                    // None of the four indexes is unique, so the database does not stop two
                    // templates from sharing a channel, event type, organisation or version.
                    b.HasIndex("Channel");

                    b.HasIndex("EventType");

                    b.HasIndex("OrganisationId");

                    b.HasIndex("Version");

                    b.ToTable("notification_templates");
                });
#pragma warning restore 612, 618
        }
    }
}
