/*
 * Holds the choices offered when creating Azure Virtual Desktop resources. Workspaces and
 * subscriptions start as empty lists. Locations come preset with a fixed set of region ids paired
 * with display names.
 */
using System.Collections.Generic;

namespace HydraShared
{
    public class AvdResourcesForCreation
    {
        /// <summary>
        /// Starts empty, and each new instance gets its own list. Entries carry an Id and a Name,
        /// as the Locations initializer below shows.
        /// </summary>
        public List<AzResourceIdNameDesc> LogAnalyticsWorkspaces { get; set; } = [];
        public List<AzResourceIdNameDesc> Subscriptions { get; set; } = [];

        /// <summary>
        /// Each entry pairs the lowercase short region id with the text shown for it, e.g. Id
        /// "eastus2" with Name "East US 2". The list is grouped by area, and that order is kept as
        /// written. Every new instance builds a fresh copy, so editing one object's list leaves the
        /// others unchanged.
        /// </summary>
        public List<AzResourceIdNameDesc> Locations { get; set; } = new List<AzResourceIdNameDesc>
        {
            new AzResourceIdNameDesc {Id = "centralindia", Name = "Central India" },

            new AzResourceIdNameDesc {Id = "uksouth", Name = "UK South" },
            new AzResourceIdNameDesc {Id = "ukwest", Name = "UK West" },

            new AzResourceIdNameDesc {Id = "eastasia", Name = "East Asia" },
            new AzResourceIdNameDesc {Id = "southeastasia", Name = "Southeast Asia" },

            new AzResourceIdNameDesc {Id = "japaneast", Name = "Japan East" },
            new AzResourceIdNameDesc {Id = "japanwest", Name = "Japan West" },

            new AzResourceIdNameDesc {Id = "australiaeast", Name = "Australia East" },

            new AzResourceIdNameDesc {Id = "canadaeast", Name = "Canada East" },
            new AzResourceIdNameDesc {Id = "canadacentral", Name = "Canada Central" },

            new AzResourceIdNameDesc {Id = "northeurope", Name = "North Europe" },
            new AzResourceIdNameDesc {Id = "westeurope", Name = "West Europe" },

            new AzResourceIdNameDesc {Id = "southafricanorth", Name = "South Africa North" },

            new AzResourceIdNameDesc {Id = "eastus", Name = "East US" },
            new AzResourceIdNameDesc {Id = "eastus2", Name = "East US 2" },
            new AzResourceIdNameDesc {Id = "westus", Name = "West US" },
            new AzResourceIdNameDesc {Id = "westus2", Name = "West US 2" },
            new AzResourceIdNameDesc {Id = "westus3", Name = "West US 3" },
            new AzResourceIdNameDesc {Id = "northcentralus", Name = "North Central US" },
            new AzResourceIdNameDesc {Id = "southcentralus", Name = "South Central US" },
            new AzResourceIdNameDesc {Id = "westcentralus", Name = "West Central US" },
            new AzResourceIdNameDesc {Id = "centralus", Name = "Central US" },
        };
    }
}
