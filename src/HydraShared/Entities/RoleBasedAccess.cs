/*
 * Defines the access row that grants a role on a scene and host pool to a UPN or group, plus three
 * shapes without keys. These shapes are a role per scene and host pool, the row extended with
 * SceneHpIdf, and a scope with SceneHpIdf.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace HydraShared.Entities
{
    public class RoleBasedAccess
    {

        public RoleBasedAccess()
        {

        }

       
        [Key]
        public Guid Id { get; set; }

        /// <summary>
        /// UpnOrGroupName and Note are limited to 256 characters.
        /// </summary>
        [MaxLength(256)]
        public string? UpnOrGroupName { get; set; }

        /// <summary>
        /// GroupId is indexed both on its own and together with UpnOrGroupName.
        /// </summary>
        public Guid GroupId { get; set; }

        public Guid SceneId { get; set; }

        public Guid HostPoolId { get; set; }

        [MaxLength(256)]
        public string? Note { get; set; }  
        public RoleBasedAccessRole Role { get; set; }

     
    }

    public class RoleBasedAccessByUserGroupId
    {

        public RoleBasedAccessByUserGroupId()
        {
            
        }

        public Guid HostPoolId { get; set; }
        
        public Guid SceneId { get; set; }
      

        public RoleBasedAccessRole Role { get; set; }


    }



    /// <summary>
    /// Inherits every column of RoleBasedAccess and adds one string.
    /// </summary>
    public class RoleBasedAccessView : RoleBasedAccess
    {

        public RoleBasedAccessView()
        {


        }

        public string? SceneHpIdf { get; set; }


    }

    public class RoleBasedAccessScopesView
    {

        public RoleBasedAccessScopesView()
        {

        }

       public string? Scope { get; set; }
       

        public string? SceneHpIdf { get; set; }


    }

}
