/*
 * Stores one statistics row per host pool and tick time, with its details as a string.
 * RepositoryContext indexes this table on HostPoolId and TicksUtc.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace HydraShared.Entities
{
    public class HostPoolStatisticEntity
    {      
        public Guid Id { get; set; }
        public Guid HostPoolId { get; set; }       
        public long TicksUtc { get; set; }
        public string Details { get; set; }
        
    }
}
