using System;

namespace HydraShared.Entities
{
    public class UserSessionEntity
    {
        public UserSessionEntity()
        {

        }

        /// <summary>
        /// No Key attribute; EF Core takes Id as the key by convention.
        /// </summary>
        public Guid Id { get; set; }
        public Guid Scene { get; set; }
        public Guid HostPoolId { get; set; }
        public string ResourceId { get; set; }
        public string Upn { get; set; }
        /// <summary>
        /// Indexed together with scene and host pool.
        /// </summary>
        public string SessionHostResourceId { get; set; }
        public DateTime ChangedUtc { get; set; } = DateTime.UtcNow;
    }
}
