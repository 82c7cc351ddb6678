using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using VelnoFen.Worker.Data;

#nullable disable

namespace VelnoFen.Worker.Migrations
{
    [DbContext(typeof(DatabaseContext))]
    [Migration("20260301090000_CreateNotificationTemplates")]
    partial class CreateNotificationTemplates
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "9.0.3")
                .HasAnnotation("Relational:MaxIdentifierLength", 64);

            MySqlModelBuilderExtensions.AutoIncrementColumns(modelBuilder);

            modelBuilder.Entity("VelnoFen.Worker.Entities.Models.NotificationTemplatesDbo", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INT")
                        .HasColumnName("id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(b.Property<int>("Id"));

                    b.Property<string>("Body")
                        .HasColumnType("TEXT")
                        .HasColumnName("body");

                    b.Property<string>("Channel")
                        .IsRequired()
                        .HasColumnType("VARCHAR(500)")
                        .HasColumnName("channel");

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

                    b.Property<string>("LocalFilePath")
                        .HasColumnType("VARCHAR(1000)")
                        .HasColumnName("local_file_path");

                    b.Property<DateTime>("ModifiedOn")
                        .HasColumnType("DATETIME")
                        .HasColumnName("modified_on");

                    b.Property<string>("Provider")
                        .IsRequired()
                        .HasColumnType("VARCHAR(500)")
                        .HasColumnName("provider");


                    b.Property<string>("ProviderTemplateSid")
                        .HasColumnType("VARCHAR(1000)")
                        .HasColumnName("provider_template_sid");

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

                    b.HasIndex("Channel");

                    b.HasIndex("EventType");

                    b.HasIndex("Version");

                    b.ToTable("notification_templates", (string)null);
                });
#pragma warning restore 612, 618
        }
    }
}
