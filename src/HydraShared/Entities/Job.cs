/*
 * Describes a job row with its correlation ids, scene, schedule times, state, type, target and the
 * text of its configuration, result and exception. RepositoryContext indexes it on scene and
 * correlation, on start or next run time with state, and on target with type.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace HydraShared.Entities
{
    public class Job
    {

        public Job()
        {
           
        }

        /// <summary>
        /// The key gets a fresh Guid when the object is constructed, so a job has its id before it
        /// is saved.
        /// </summary>
        [Key]
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid CorrelationId { get; set; }
        public Guid CorrelationParentId { get; set; }
        public Guid Scene { get; set; }
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public DateTime StartTimeUtc { get; set; } = DateTime.UtcNow;        
        public string CreatedFrom { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsContinuously { get; set; }
        public int ReScheduleInMinutes { get; set; }
        /// <summary>
        /// Like CreatedUtc and StartTimeUtc, this defaults to the UTC time at construction.
        /// </summary>
        public DateTime NextRunUtc { get; set; } = DateTime.UtcNow;
        public string Description { get; set; }
        public JobState State { get; set; }
        public JobType Type { get; set; }
        public Guid Target { get; set; }
        public string Name { get; set; }
        public string Configuration { get; set; }
        public string Result { get; set; }
        public string Exception { get; set; }
    }         
}
