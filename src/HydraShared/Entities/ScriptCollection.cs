/*
 * Stores a named script collection whose steps are kept as text in ConfigurationString. The typed
 * Configuration, which is not mapped, holds a run list and an on-error list of steps that point to
 * scripts by ScriptId. Nothing in these classes keeps the string and the object in step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HydraShared.Entities
{
    public class ScriptCollection
    {
        public ScriptCollection()
        { 
            
        }

        [Key]
        public Guid Id { get; set; }
        public Guid Scene { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public bool Internal { get; set; }      
        public string? ConfigurationString { get; set; }
        public DateTime ChangedUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Only ConfigurationString reaches the database, so this object has to be built from it or
        /// written back to it elsewhere.
        /// </summary>
        [NotMapped]
        public ScriptCollectionConfiguration? Configuration { get; set; }

        [NotMapped]
        public bool Edit { get; set; }

    }

    public class ScriptCollectionConfiguration
    {
        public ScriptCollectionConfiguration()
        { 
            
        }
        /// <summary>
        /// Either list may be null. Each step carries its own Step number, action, script id,
        /// parameters and stop flag.
        /// </summary>
        public List<ScriptStepConfiguration>? RunScriptSteps { get; set; }
        public List<ScriptStepConfiguration>? OnErrorScriptSteps { get; set; }
    }

    public class ScriptStepConfiguration
    {
        public ScriptStepConfiguration()
        { 
            
        }

        public int Step { get; set; }
        public ScriptActionEnum ScriptAction { get; set; }
        public Guid ScriptId { get; set; }
        public string? Parameters { get; set; }
        public bool StopOnError { get; set; }
    }
}
