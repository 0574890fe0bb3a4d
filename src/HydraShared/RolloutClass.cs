using System;
using System.Collections.Generic;
using static HydraShared.RolloutClass;

namespace HydraShared;

/// <summary>
/// Settings for deploying session hosts; defaults apply when a field is left out.
/// </summary>
public class RolloutClass
{
    /// <summary>
    /// FillUp and CountUp choose how host names are derived from NamingSchema.
    /// </summary>
    public enum NamingModeEnum
    {
        FillUp,
        CountUp
    }
    public NamingModeEnum NamingMode { get; set; }

    public string ImageResourceId { get; set; }
    public string SubNetResourceId { get; set; }
    public string ExistingNicId { get; set; }
    public string ResourceGroupResourceId { get; set; }
    public string AvailabilitySetResourceId { get; set; }
    public bool UseAvailabilityZones { get; set; }
    /// <summary>
    /// The default schema ends in three '#' characters.
    /// </summary>
    public string NamingSchema { get; set; } = "WVD-PROD-###";
    /// <summary>
    /// Zero is the default disk size.
    /// </summary>
    public int DiskSizeInGb { get; set; } = 0;
    public string DiskType { get; set; } = "Standard_LRS";
    public bool IsLicenseTypeClient { get; set; } = true;

    public string VmSizeDefault { get; set; }

    /// <summary>
    /// if exist the alternative VM size will be used if now quota available the Default VM 
    /// </summary>
    public string VmSizeAlternative { get; set; } = "";


    /// <summary>
    /// When there is been a requeste for the alternative hours this value give the life time or zero for eternal 
    /// </summary>
    public int VmSizeAlternativeTimeOutHours { get; set; }

    /// <summary>
    /// Null when no alternative-size period is active.
    /// </summary>
    public DateTime? VmSizeAlternativeActiveTo { get; set; }


    public bool EnableHibernation { get; set; } = false;
    public bool EnableSecureBoot { get; set; } = false;

    public string OptInstallAzureMonitorExtensionLogAnalyticsResourceId { get; set; }
    public string OptInstallDataCollectionRuleResourceId { get; set; }

    public bool OptUseAcceleratedNic { get; set; }
    /// <summary>
    /// Empty string is the default, so null checks alone do not detect "no NSG".
    /// </summary>
    public string OptUseNsg { get; set; } = "";

    public List<string> OptUseAsgs { get; set; }

    /// <summary>
    /// If this value is set .. later then joining the hostpool assign this asg to host if possible
    /// </summary>
    public bool AssignSgsAfterDeployment { get; set; }
    public List<string> OptUseLoadBalancerBackendPools { get; set; }

    public string OptUsePxm { get; set; } = "";
    public List<string> OptRunScriptsBeforSysprep { get; set; }

    /// <summary>
    /// Execute after sysprep succeed before the joins
    /// </summary>
    public List<string> OptRunScriptsAfterSysprep { get; set; }

    /// <summary>
    /// Run a Software Engine
    /// </summary>
    public string OptSoftwareDefinitionId { get; set; }


    /// <summary>
    /// Empty string is the default for no disk encryption set.
    /// </summary>
    public string DiskEncryptionSetId { get; set; } = "";
    public string JoinDomainOu { get; set; }

    public string JoinDomainUser { get; set; }
    /// <summary>
    /// Only the encrypted password is held here, never the plain text.
    /// </summary>
    public string JoinDomainPwEncrypted { get; set; }

    public bool AadOnly { get; set; }
    public bool AadOnlyTryToRemoveOldDevices { get; set; }
    public bool IntuneRemoveOldDevices { get; set; }
    public bool JoinMem { get; set; }

    // Do install the hydra agent after deployment
    public bool HydraAgent { get; set; }

    // these property are used if no domainjoin is set
    public string JoinDomainFqdn { get; set; }

    public string LocalUser { get; set; }
    /// <summary>
    /// Like the domain password, the local password is held only in encrypted form.
    /// </summary>
    public string LocalPwEncrypted { get; set; }

    public bool EnableDrainMode { get; set; }
    public GpuInstallExtensionEnum GpuInstallExtension { get; set; }
    public bool EncryptionAtHost { get; set; } = false;
    public bool UseSpotInstance { get; set; } = false;

    public bool WaitForHybridJoin { get; set; } = false;
    public bool AdeV2 { get; set; } = false;
    public string AdeSecretUrl { get; set; } = "";
    public string AdeKeyVaultTargetId { get; set; } = "";

    public bool ExtensionDependency { get; set; } = false;
    public bool ExtensionAntimaleware { get; set; } = false;
    public bool ExtensionGuest { get; set; } = false;

    public bool RecreateHostsAfterLogoff { get; set; } = false;
    public bool RecreateHostsAfterLogoffMgmSnap { get; set; } = false;
    public string Initiator { get; set; } = "-";

    public bool DownloadNewestAgent { get; set; } = false;
    public string AssignToUsers { get; set; }

    /// <summary>
    /// Core and memory sizes for HCI hosts; the default start memory equals the default memory
    /// size.
    /// </summary>
    public int HciCores { get; set; } = 2;
    public int HciMemGb { get; set; } = 16;
    public int HciMemGbStart { get; set; } = 16;

    /// <summary>
    /// Guid.Empty is the default, meaning no script collection.
    /// </summary>
    public Guid OptRunScriptCollectionAfterDeployment { get; set; } = Guid.Empty;

    /// <summary>
    /// Initialized empty so that tags can be added without a null check.
    /// </summary>
    public Dictionary<string, string> DeploymentTags { get; set; } = new();

    public enum GpuInstallExtensionEnum
    {
        None,
        Auto,
        Amd,
        Nvidia
    }
}
