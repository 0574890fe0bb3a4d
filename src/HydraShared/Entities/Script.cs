/*
 * One stored script with scene, name, description, code and change time. The three properties
 * marked NotMapped exist only in memory and are never written to the table.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HydraShared.Entities
{
    public class Script
    {
        public Script()
        {

        }

        [Key]
        public Guid Id { get; set; }
        public Guid Scene { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public bool Internal { get; set; }
        public bool NeedsServiceDomainUser { get; set; }
        public string? Code { get; set; }
        public DateTime ChangedUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// StopOnError, Edit and Parameters are ignored by Entity Framework, so they are lost when
        /// a script is reloaded.
        /// </summary>
        [NotMapped]
        public bool StopOnError { get; set; }

        [NotMapped]
        public bool Edit { get; set; }

        [NotMapped]
        public string? Parameters { get; set; } = "";
    }
}
