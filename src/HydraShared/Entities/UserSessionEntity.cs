/*
 * A user session row with scene, host pool, resource ids, UPN, resource and advanced text, and
 * change time.
 */
using System;
using System.ComponentModel.DataAnnotations;
using MemoryPack;

namespace HydraShared.Entities
{
    [MemoryPackable]
    public partial class UserSessionEntity
    {
        public UserSessionEntity()
        {

        }

        /// <summary>
        /// The class is also marked MemoryPackable, and it is partial so the MemoryPack source
        /// generator can add its serializer code to it.
        /// </summary>
        [Key] public Guid Id { get; set; }
        public Guid Scene { get; set; }
        public Guid HostPoolId { get; set; }
        public string? ResourceId { get; set; }
        public string? Upn { get; set; }
        public string? SessionHostResourceId { get; set; }
        public string? Resource { get; set; }
        public string? Advanced { get; set; }
        public DateTime ChangedUtc { get; set; } = DateTime.UtcNow;
    }
}
