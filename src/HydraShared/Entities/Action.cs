using System;
using System.ComponentModel.DataAnnotations;

namespace HydraShared.Entities
{
    /// <summary>
    /// A queued or finished unit of work, stored with Id as the key.
    /// </summary>
    public class Action
    {
        [Key] public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        ///     Name of the component/class from where the action have been started
        /// </summary>
        public string CreatedFrom { get; set; }
        public string Executor { get; set; }

        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        ///     MinValue if the action hasn't been finished
        /// </summary>
        public DateTime FinishedUtc { get; set; } = DateTime.MinValue;

        /// <summary>
        ///     The scene of the orchestrator
        /// </summary>
        public Guid Scene { get; set; }

        /// <summary>
        ///     ItemId of the AzureConfigs or whatever
        /// </summary>
        public Guid TargetId { get; set; }

        /// <summary>
        /// Defaults to a new Guid, so an action starts its own correlation chain unless a parent id
        /// is assigned.
        /// </summary>
        public Guid CorrelationParentId { get; set; } = Guid.NewGuid();

        public string ResourceId { get; set; }

        public string ResourceName { get; set; }
        public ResourceType ResourceType { get; set; }
        public ActionState State { get; set; }

        public ActionType Type { get; set; }

        public string Configuration { get; set; }
        public string Result { get; set; }
        public string Exception { get; set; }
    }
}
