using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;

namespace HydraShared;

/// <summary>
/// This just declares a storage type the SDK supports but the Azure SDK doesn't, but which is useful to have if using Hydra
/// </summary>
public class StorageAccountTypeEphemeral : StorageAccountTypes
{
    /// <summary>
    /// Parse yields a StorageAccountTypes value, so callers can pass Ephemeral wherever built-in
    /// storage types are accepted.
    /// </summary>
    public static readonly StorageAccountTypes Ephemeral = Parse("Ephemeral_Disk");
}
