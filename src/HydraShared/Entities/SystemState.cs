/*
 * A keyed row holding a text store, a message and a flag for showing it.
 */
using System.ComponentModel.DataAnnotations;

namespace HydraShared.Entities
{
    public class SystemState
    {

        public SystemState()
        {
           
        }

        [Key]
        public SystemStateType Id { get; set; }
        public string Store { get; set; } = "";  //storeJSON
        public bool ShowMessage { get; set; }
        public string Message { get; set; } = "";  

    }
}
