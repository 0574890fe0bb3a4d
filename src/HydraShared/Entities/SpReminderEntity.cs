/*
 * Holds a UPN together with the time it was last reminded.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace HydraShared.Entities
{
    public class SpReminderEntity
    {
        public SpReminderEntity()
        {

        }   
        
        
        public string Upn { get; set; }

        public DateTime LastReminded { get; set; }

    }
}
