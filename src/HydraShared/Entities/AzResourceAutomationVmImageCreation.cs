using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HydraShared.Entities;

public class AzResourceAutomationVmImageCreation
{
    /// The scene the image needs to be created in
    public Guid SceneId { get; set; } 
    /// <summary>
    /// Scene name of the subject, redundant with no validation
    /// </summary>
    public string SceneName { get; set; } 

    /// <summary>
    /// The Azure Resource Manager Id of the VM that is the source. Resource Id for both Azure VM and HCI VM
    /// </summary>
    public string VmResourceId { get; set; } 

    /// <summary>
    /// ResourceGroup where image is stored
    /// </summary>
    public string ImageResourceGroupId { get; set; }
    /// <summary>
    /// Name of the Managed Image
    /// </summary>
    public string ImageName { get; set; } 
    /// <summary>
    /// Indicates if the image should be have automatic naming
    /// </summary>
    public bool ImageAutoNaming { get; set; } = true;

    /// <summary>
    /// A note describing the reason for the snapshot/image
    /// </summary>
    public string ImageNote { get; set; } 
    /// <summary>
    /// Number of (previous) images to keep
    /// </summary>
    public int ImageKeepVersions { get; set; } 
    /// <summary>
    /// Target gallery image definition; the region list names replication regions for copies.
    /// </summary>
    public string SharedImageGalleryDefinitionId { get; set; } 
    public List<string> SharedImageGalleryDefinitionIdRegions { get; set; } = new();
    /// <summary>
    /// When set, the managed image is removed once the copy to the gallery is done.
    /// </summary>
    public bool SharedImageGalleryDefinitionRemoveImageAfterCopying { get; set; } 
    public bool SharedImageGalleryDefinitionShallowReplication { get; set; } 
    public bool SharedImageGalleryDateNaming { get; set; } 
    
    /// <summary>
    /// Number of gallery image versions kept, separate from ImageKeepVersions for managed images.
    /// </summary>
    public int SharedImageKeepVersions { get; set; } 
    /// <summary>
    /// Empty Guid means no script or collection is run on the master VM before capture.
    /// </summary>
    public Guid ScriptOrCollectionOnMaster { get; set; } = Guid.Empty; //MasterOS, not image OS
    /// <summary>
    /// HCI target location with its own removal and retention settings, independent of the gallery
    /// ones.
    /// </summary>
    public string HciLocationId { get; set; } 
    public bool HciLocationRemoveImageAfterCopying { get; set; } 
    public int HciLocationImageKeepVersions { get; set; } 

    /// <summary>
    /// Domain user used to deploy and to generalize 
    /// </summary>
    public string ServiceDomainUser { get; set; }

    /// <summary>
    /// Password (encrypted) for the domain user that was used to deploy and to generalize 
    /// </summary>
    public string ServiceDomainPwEncrypted { get; set; }


    /// <summary>
    /// Empty Guid means no template is linked.
    /// </summary>
    public Guid TemplateId { get; set; } = Guid.Empty;
    public string TemplateName { get; set; } = "";

    public ScheduleSimpleClass TemplateSchedule { get; set; } = new ScheduleSimpleClass();

    /// <summary>
    /// Rolls back windows updates and deletes temp files before generalizing
    /// </summary>
    public bool StrongGeneralizing { get; set; } 

    public bool TagAsTestImage { get; set; }

    /// <summary>
    /// Null means no run has happened or none is scheduled.
    /// </summary>
    public DateTime? LastRunTime { get; set; }

    public DateTime? NextRunTime { get; set; }
}
