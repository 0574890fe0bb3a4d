/*
 * A session host row tied to a scene and host pool by id, with its resource ids, assigned user,
 * deployment state and type, change time, and resource and advanced text. RepositoryContext
 * indexes it by scene, pool, VM resource, change time and user.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace HydraShared.Entities
{
    public class SessionHostEntity
    {
        public SessionHostEntity()
        {

        }

        [Key]
        public Guid Id { get; set; }
        public Guid Scene { get; set; }
        public Guid HostPoolId { get; set; }
        public string ResourceId { get; set; }
        /// <summary>
        /// AssignedUser allows up to 1024 characters and has its own index.
        /// </summary>
        [MaxLength(1024)]
        public string? AssignedUser { get; set; }
        public string? VmResourceId { get; set; }
        public DateTime ChangedUtc { get; set; } = DateTime.UtcNow;
        public DeploymentState DeploymentState { get; set; }
        public DeploymentType DeploymentType { get; set; }
        public string? Resource { get; set; }
        public string? Advanced { get; set; }


    }
}
