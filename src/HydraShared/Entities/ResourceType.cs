/*
 * Kinds of resources, with Unknown as zero and System set apart at 100.
 */
namespace HydraShared.Entities;

public enum ResourceType
{
    Unknown = 0,
    HostPool = 1,
    SessionHost = 2,
    UserSession = 3,
    Storage = 4,
    Script = 5,
    ScriptCollection = 6,
    Vm = 7,
    FileShare = 8,
    VmQuota = 9,

    System = 100
}
