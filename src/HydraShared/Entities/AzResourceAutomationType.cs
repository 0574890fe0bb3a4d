/*
 * Automation resource kinds, with All as a negative value outside the real kinds.
 */
namespace HydraShared.Entities;

public enum AzResourceAutomationType
{
    All = -1,
    StorageAccountFileShare = 0,
    VmImageCreation = 100
}
