/*
 * One notice for a scene, with message, type, severity and validity time. Shown by default and
 * marked Critical, it expires five minutes after construction unless changed. The two unmapped
 * TtlClass properties derive a lifetime in seconds, one from the type and one from the severity.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HydraShared.Entities
{
    public class SystemNotification
    {
        public SystemNotification()
        {

        }

        [Key]
        public Guid Id { get; set; }
        public Guid Scene { get; set; }
        public string Message { get; set; } = "";
        public SystemNotificationType Type { get; set; }
        public bool Show { get; set; } = true;
        public SystemNotificationSeverityType Severity { get; set; } = SystemNotificationSeverityType.Critical;
        public DateTime ValidToUtc { get; set; } = DateTime.UtcNow.AddMinutes(5);
        public DateTime TimeStampUtc { get; set; } = DateTime.UtcNow;
        public string? SceneDisplayName { get; set; }

        /// <summary>
        /// How long a notice stays valid from now, by its type and by its severity.
        /// </summary>
        public class TtlClass
        {
            public int TtlFromNowSeconds { get; init; }
        }

        [NotMapped]
        public TtlClass PriorityClass => new() { TtlFromNowSeconds = Type == SystemNotificationType.PrincipalIssue ? 3600 : 86400 };

        [NotMapped]
        public TtlClass SeverityClass => new() { TtlFromNowSeconds = 200 * (int)Severity };
    }
}
