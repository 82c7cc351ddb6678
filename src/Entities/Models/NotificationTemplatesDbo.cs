/*
 * Maps a row of notification_templates, which holds the subject, body, variables and provider
 * template identifiers for an entity type, event type, channel and provider, with an optional
 * organisation and a version number. Attributes fix the column names and exact MySQL types, and
 * the class-level attributes declare the four non-unique indexes recorded in the migration
 * snapshot.
 */
using VelnoFen.Worker.Entities.Enums;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelnoFen.Worker.Entities.Models
{
    [Table("notification_templates")]
    [Index(nameof(OrganisationId))]
    [Index(nameof(EventType))]
    [Index(nameof(Channel))]
    [Index(nameof(Version))]
    public class NotificationTemplatesDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        /// <summary>
        /// Nullable, so a template may be stored without an organisation.
        /// </summary>
        [Column("organisation_id", TypeName = "INT")]
        public int? OrganisationId { get; set; }

        [Column("entity_type", TypeName = "VARCHAR(500)")]
        public string EntityType { get; set; }

        [Column("event_type", TypeName = "VARCHAR(500)")]
        public string EventType { get; set; }

        [Column("description", TypeName = "VARCHAR(1000)")]
        public string? Description { get; set; }

        /// <summary>
        /// An enum property over a VARCHAR column; the snapshot records it as a required string, so
        /// it is stored in text form.
        /// </summary>
        [Column("channel", TypeName = "VARCHAR(500)")]
        public NotificationChannel Channel { get; set; }

        [Column("provider", TypeName = "VARCHAR(500)")]
        public string Provider { get; set; }

        [Column("local_file_path", TypeName = "VARCHAR(1000)")]
        public string? LocalFilePath { get; set; }

        [Column("provider_namespace", TypeName = "VARCHAR(1000)")]
        public string? ProviderNamespace { get; set; }

        [Column("provider_template_sid", TypeName = "VARCHAR(1000)")]
        public string? ProviderTemplateSid { get; set; }

        [Column("subject", TypeName = "TEXT")]
        public string? Subject { get; set; }

        [Column("body", TypeName = "TEXT")]
        public string? Body { get; set; }

        [Column("variables", TypeName = "TEXT"), Comment("List of comma (,) or semicolon (;) separated variables to be replaced in template")]
        public string? Variables { get; set; }

        [Column("html_preview", TypeName = "TEXT")]
        public string? HtmlPreview { get; set; }

        [Column("jsreport_template_id", TypeName = "VARCHAR(100)"), Comment("When set, the email body is rendered by jsreport using this template instead of the body column")]
        public string? JsReportTemplateId { get; set; }

        [Column("jsreport_template_version", TypeName = "INT"), Comment("Optional jsreport template version to pin; the latest version is used when null")]
        public int? JsReportTemplateVersion { get; set; }

        /// <summary>
        /// Version is indexed but not unique, so several rows may share a version.
        /// </summary>
        [Column("version", TypeName = "INT")]
        public int Version { get; set; }

        [Column("created_on", TypeName = "DATETIME")]
        public DateTime CreatedOn { get; set; }

        [Column("modified_on", TypeName = "DATETIME")]
        public DateTime ModifiedOn { get; set; }

        /// <summary>
        /// Persisted as TINYINT, so RecordStatus values must stay within a signed byte.
        /// </summary>
        [Column("status", TypeName = "TINYINT")]
        public RecordStatus Status { get; set; }
    }
}
