/*
 * Holds a scene's settings: an enabled flag, the managed identity switch, a display name, and
 * tenant, endpoint and application credentials for the Aad and Res sides. SceneTestConnection
 * carries one tenant, application, endpoint and secret as strings.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace HydraShared.Entities
{
    public class Scene
    {

        public Scene()
        {

        }

        [Key]
        public Guid Id { get; set; }
        public bool Enabled { get; set; }
        public bool UseManagedServiceIdentity { get; set; }
        public string? DisplayName { get; set; }
        public Guid AadTenantId { get; set; }
        /// <summary>
        /// AadEndpoints and ResEndpoints both default to "Global".
        /// </summary>
        public string? AadEndpoints { get; set; } = "Global";
        public Guid AadApplicationId { get; set; }
        public string? AadApplicationSecretEncrypted { get; set; }
        /// <summary>
        /// A flag kept next to the separate Aad and Res tenant and application settings.
        /// </summary>
        public bool UseResForAad { get; set; }
        public Guid ResTenantId { get; set; }
        public string? ResEndpoints { get; set; } = "Global";
        /// <summary>
        /// The Res side has five application id and secret pairs, numbered from one to five, where
        /// the first has no number.
        /// </summary>
        public Guid ResApplicationId { get; set; }
        public string? ResApplicationSecretEncrypted { get; set; }
        public Guid ResApplication2Id { get; set; }
        public string? ResApplication2SecretEncrypted { get; set; }
        public Guid ResApplication3Id { get; set; }
        public string? ResApplication3SecretEncrypted { get; set; }
        public Guid ResApplication4Id { get; set; }
        public string? ResApplication4SecretEncrypted { get; set; }
        public Guid ResApplication5Id { get; set; }
        public string? ResApplication5SecretEncrypted { get; set; }


    }


    /// <summary>
    /// Every property here is a nullable string, including the tenant and application ids that are
    /// Guids on Scene.
    /// </summary>
    public class SceneTestConnection
    {

        public SceneTestConnection()
        {

        }

        public string? TenantId { get; set; }

        public string? ApplicationId { get; set; }

        public string? Endpoints { get; set; }

        public string? ApplicationSecret { get; set; }

    }

}
