/*
 * One log entry with correlation ids, scene, UTC time, source, level, caller and message text.
 * RepositoryContext indexes it by time, level, source and a composite of scene and correlation.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace HydraShared.Entities
{
    public class Log
    {

        public Log()
        {

        }

        [Key]
        public Guid Id { get; set; }
        public Guid CorrelationParentId { get; set; }
        public Guid CorrelationId { get; set; }
        public Guid Scene { get; set; }
        public DateTime DateTimeUtc { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Source and LogLevel are capped at 11 characters in the schema.
        /// </summary>
        [MaxLength(11)]
        public string Source { get; set; }
        [MaxLength(11)]
        public string LogLevel { get; set; }
        public string CallerMethod { get; set; }
        public string Message { get; set; }
        public string Exception { get; set; }
    }
}
