using System;
using System.ComponentModel.DataAnnotations;

namespace HydraShared.Entities
{
    /// <summary>
    /// Fully qualified as Entities.Action in the context, because the name clashes with
    /// System.Action.
    /// </summary>
    public class Action
    {

        public Action()
        {

        }

        [Key]
        public Guid Id { get; set; }
        public Guid Scene { get; set; }
        /// <summary>
        /// CreatedUtc has no default, unlike Job, so callers must set it.
        /// </summary>
        public DateTime CreatedUtc { get; set; }
        public string CreatedFrom { get; set; }
        public string Executor { get; set; }
        public ActionType Type { get; set; }
        public Guid TargetId { get; set; }
        public string Configuration { get; set; }
        public ActionState State { get; set; }
    }      

}
